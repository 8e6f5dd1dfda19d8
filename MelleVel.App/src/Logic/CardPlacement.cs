using System;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Where a window goes and how large it may be, in screen pixels. Nothing here touches WPF,
    /// so every layout decision the app makes can be settled in a test.
    ///
    /// The rectangles are left, top, width and height, with top growing downwards the way the
    /// screen does. Converting a window's device-independent size into one of these is the
    /// window's own business, because the scale depends on which screen it is on.
    /// </summary>
    public readonly struct ScreenRect : IEquatable<ScreenRect>
    {
        public ScreenRect(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            // A negative size becomes zero, so Right and Bottom are never left of Left or above
            // Top.
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }

        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }

        public int Right { get { return Left + Width; } }
        public int Bottom { get { return Top + Height; } }

        public bool Equals(ScreenRect other)
        {
            return Left == other.Left && Top == other.Top && Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is ScreenRect other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Left;
                // The multiplier of 397 is odd, so it spreads the fields; unchecked lets overflow
                // wrap instead of throwing.
                hash = (hash * 397) ^ Top;
                hash = (hash * 397) ^ Width;
                hash = (hash * 397) ^ Height;
                return hash;
            }
        }

        public override string ToString()
        {
            return Left + "," + Top + " " + Width + "x" + Height;
        }
    }

    /// <summary>
    /// Where a card goes on the screen: centred, centred over the window that owns it, or in the
    /// bottom right corner the way a notification does, and always kept inside the work area.
    /// </summary>
    public static class CardPlacement
    {
        /// <summary>Breathing room between the card and the corner it lands in, in dips.</summary>
        public const double ToastInsetDip = 16.0;

        /// <summary>
        /// The smallest a card is made to fit into. A screen smaller than this has the card run
        /// off its edge.
        /// </summary>
        public const double MinCardHeightDip = 240.0;

        public static int ToPixels(double dips, double scale)
        {
            // A NaN, zero or negative scale is treated as 1.0, so a window that has not learned
            // its screen yet still gets a usable size.
            if (double.IsNaN(scale) || scale <= 0)
            {
                scale = 1.0;
            }

            // Away from zero rather than Math.Round's default: a 1.5 pixel gap is meant to be
            // two, rather than the banker's one.
            return (int)Math.Round(dips * scale, MidpointRounding.AwayFromZero);
        }

        public static double ToDips(int pixels, double scale)
        {
            if (double.IsNaN(scale) || scale <= 0)
            {
                scale = 1.0;
            }

            return pixels / scale;
        }

        public static double MaxCardHeightDip(ScreenRect work, double scale)
        {
            double height = ToDips(work.Height, scale);
            // The minimum applies even on a screen smaller than it, where the card then runs past
            // the edge.
            return height < MinCardHeightDip ? MinCardHeightDip : height;
        }

        public static double MaxCardWidthDip(ScreenRect work, double scale)
        {
            double width = ToDips(work.Width, scale);
            // Reuses the height minimum as the minimum width.
            return width < MinCardHeightDip ? MinCardHeightDip : width;
        }

        /// <summary>Centred inside a work area.</summary>
        public static ScreenRect Center(ScreenRect workArea, int width, int height)
        {
            int left = workArea.Left + (workArea.Width - width) / 2;
            int top = workArea.Top + (workArea.Height - height) / 2;
            return Clamp(workArea, left, top, width, height);
        }

        /// <summary>Centred over the window that owns it, still kept on its screen.</summary>
        public static ScreenRect CenterOver(ScreenRect owner, ScreenRect workArea, int width, int height)
        {
            int left = owner.Left + (owner.Width - width) / 2;
            int top = owner.Top + (owner.Height - height) / 2;
            return Clamp(workArea, left, top, width, height);
        }

        /// <summary>
        /// In the bottom right corner, inset from the right and bottom edges of the work area.
        /// </summary>
        public static ScreenRect BottomRight(ScreenRect workArea, int width, int height, int insetPixels)
        {
            int inset = Math.Max(0, insetPixels);
            int left = workArea.Right - inset - width;
            int top = workArea.Bottom - inset - height;
            return Clamp(workArea, left, top, width, height);
        }

        /// <summary>
        /// Kept inside the work area. The edges win over the requested position: a card that
        /// sticks out at one end is no less wrong for being "in the right place".
        /// </summary>
        public static ScreenRect Clamp(ScreenRect workArea, int left, int top, int width, int height)
        {
            // The right and bottom edges are applied first and the left and top edges last, so a
            // card larger than the work area is pinned to its top-left rather than pushed off the
            // top.
            int maxLeft = workArea.Right - width;
            int maxTop = workArea.Bottom - height;

            int clampedLeft = Math.Min(left, maxLeft);
            int clampedTop = Math.Min(top, maxTop);

            int clippedLeft = Math.Max(clampedLeft, workArea.Left);
            int clippedTop = Math.Max(clampedTop, workArea.Top);

            return new ScreenRect(clippedLeft, clippedTop, width, height);
        }
    }
}

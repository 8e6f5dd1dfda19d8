using System;
using System.Windows.Media.Imaging;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using MelleVel.Imaging;

namespace MelleVel.App.Imaging
{
    /// <summary>
    /// Turns a card's artwork into WPF images for previews.
    /// </summary>
    internal static class PreviewImages
    {
        /// <summary>
        /// The card's preview master, or null when it has none. A preview that cannot be
        /// decoded or is not square is treated the same way.
        /// </summary>
        public static RgbaImage TryLoadMaster(LibraryStore library, IPngCodec png, LibraryEntry entry, CursorRole role)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }
            if (png == null)
            {
                throw new ArgumentNullException("png");
            }
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            byte[] bytes;

            if (!library.TryReadImage(entry, role, out bytes))
            {
                return null;
            }

            try
            {
                // The decoder is asked to cap the image at 1024. A bad PNG throws FormatException,
                // which is treated as no preview.
                RgbaImage master = png.Decode(bytes, ApiLimits.MaxImageDimension);

                return master.Width == master.Height ? master : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// A preview at a chosen square size, scaled down by the high-quality resampler; a size
        /// at or above the master's keeps the master as it is.
        /// </summary>
        public static BitmapSource Scaled(RgbaImage master, int size)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            // Only shrinks. A larger size returns the master as it is, and the layout stretches
            // it.
            return ToBitmapSource(size >= master.Width ? master : Resampler.Resize(master, size, size, true), 1);
        }

        /// <summary>
        /// The inked part of the artwork centred on a square with a margin around it, then
        /// scaled to the requested size, so thumbnails line up no matter where each one was drawn.
        /// </summary>
        public static BitmapSource CenteredThumbnail(RgbaImage master, int size)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            byte[] source = master.Pixels;
            int left = master.Width, top = master.Height, right = -1, bottom = -1;

            for (int y = 0; y < master.Height; y++)
            {
                int row = (y * master.Width) * 4;

                for (int x = 0; x < master.Width; x++)
                {
                    // Pixels with alpha of 8 or less count as empty, so faint stray fringe does
                    // not make the inked box bigger.
                    if (source[row + x * 4 + 3] <= 8)
                    {
                        continue;
                    }

                    if (x < left)
                    {
                        left = x;
                    }
                    if (x > right)
                    {
                        right = x;
                    }
                    if (y < top)
                    {
                        top = y;
                    }
                    if (y > bottom)
                    {
                        bottom = y;
                    }
                }
            }

            // Fully transparent artwork has no inked box, so it falls back to a plain scaled
            // preview.
            if (right < left || bottom < top)
            {
                return Scaled(master, size);
            }

            int inked = Math.Max(right - left + 1, bottom - top + 1);
            // The margin is 15% of the longer inked side, but at least 6 px. For example, an inked
            // side of 100 gives a pad of 15 and a frame side of 130.
            int pad = Math.Max(6, (int)System.Math.Ceiling(inked * 0.15));
            int side = inked + pad * 2;
            // Centres the frame on the inked box, and the value can be negative. Example: ink from
            // 10 to 109 with side 130 gives (120-130)/2 = -5.
            int frameLeft = ((left + right + 1) - side) / 2;
            int frameTop = ((top + bottom + 1) - side) / 2;
            int copyOffX = Math.Max(0, frameLeft);
            int copyOffY = Math.Max(0, frameTop);
            // A negative origin means the frame reaches past the master's edge. Copying then
            // starts inside the frame, and that part stays transparent.
            int cropX = Math.Max(0, -frameLeft);
            int cropY = Math.Max(0, -frameTop);
            // The copy is clipped on both sides, so BlockCopy never reads past the master or
            // writes past the frame.
            int copyW = Math.Max(0, Math.Min(master.Width - copyOffX, side - cropX));
            int copyH = Math.Max(0, Math.Min(master.Height - copyOffY, side - cropY));

            RgbaImage framed = new RgbaImage(side, side);

            for (int row = 0; row < copyH; row++)
            {
                System.Buffer.BlockCopy(
                    source,
                    ((copyOffY + row) * master.Width + copyOffX) * 4,
                    framed.Pixels,
                    ((cropY + row) * side + cropX) * 4,
                    copyW * 4);
            }

            return ToBitmapSource(Resampler.Resize(framed, size, size, true), 1);
        }

        /// <summary>
        /// What the master contributes to its .cur frame at <paramref name="frameSize"/>, composed
        /// with the given art scale and hotspot.
        /// </summary>
        public static BitmapSource ActualSize(RgbaImage master, GridHotspot hotspot, int frameSize, double artScale, double dpiScale)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            return ToBitmapSource(CursorFrameComposer.Compose(master, hotspot, frameSize, artScale, true).Image, dpiScale);
        }

        /// <summary>
        /// Straight-alpha RGBA to a frozen Bgra32 source at 96 dpi times <paramref name="dpiScale"/>.
        /// </summary>
        public static BitmapSource ToBitmapSource(RgbaImage image, double dpiScale)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            if (double.IsNaN(dpiScale) || dpiScale <= 0)
            {
                // A NaN, zero or negative scale falls back to 1 so the dpi stays valid.
                dpiScale = 1;
            }

            byte[] rgba = image.Pixels;
            byte[] bgra = new byte[rgba.Length];

            for (int i = 0; i < rgba.Length; i += 4)
            {
                // Only the red and blue channels swap. Alpha stays straight and is not
                // premultiplied, which matches Bgra32.
                bgra[i] = rgba[i + 2];
                bgra[i + 1] = rgba[i + 1];
                bgra[i + 2] = rgba[i];
                bgra[i + 3] = rgba[i + 3];
            }

            double dpi = 96.0 * dpiScale;
            BitmapSource bitmap = BitmapSource.Create(image.Width, image.Height, dpi, dpi, System.Windows.Media.PixelFormats.Bgra32, null, bgra, image.Width * 4);

            // Frozen so the image can be used from a thread other than the one that made it.
            bitmap.Freeze();

            return bitmap;
        }
    }
}

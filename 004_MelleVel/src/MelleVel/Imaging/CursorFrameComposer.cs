using System;

namespace MelleVel.Imaging
{
    /// <summary>One composed cursor frame and its hotspot in frame pixels.</summary>
    public sealed class ComposedFrame
    {
        public ComposedFrame(RgbaImage image, int hotspotX, int hotspotY)
        {
            Image = image;
            HotspotX = hotspotX;
            HotspotY = hotspotY;
        }

        public RgbaImage Image { get; }
        public int HotspotX { get; }
        public int HotspotY { get; }
    }

    /// <summary>
    /// Places a master's art in a cursor frame the way the apply's self-check expects it: the art
    /// is resized to the art canvas (frame × art scale, rounded away from zero, 1..frame) at the
    /// frame's top-left, and grid value n lands at the centre of cell n of that canvas.
    /// </summary>
    public static class CursorFrameComposer
    {
        public static ComposedFrame Compose(RgbaImage master, GridHotspot hotspot, int frameSize, double artScale, bool highQuality)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }
            if (hotspot.Grid <= 0)
            {
                throw new ArgumentException("GridHotspot.Grid must be positive.", "hotspot");
            }

            int canvas = ArtCanvasSize(frameSize, artScale);
            RgbaImage art = master.Width == canvas && master.Height == canvas
                ? master
                : Resampler.Resize(master, canvas, canvas, highQuality);

            RgbaImage frame;
            if (canvas == frameSize)
            {
                frame = art == master ? new RgbaImage(frameSize, frameSize, (byte[])master.Pixels.Clone()) : art;
            }
            else
            {
                frame = new RgbaImage(frameSize, frameSize);
                for (int row = 0; row < canvas; row++)
                {
                    Buffer.BlockCopy(art.Pixels, row * canvas * 4, frame.Pixels, row * frameSize * 4, canvas * 4);
                }
            }

            return new ComposedFrame(
                frame,
                ToPixel(hotspot.X, hotspot.Grid, canvas),
                ToPixel(hotspot.Y, hotspot.Grid, canvas));
        }

        private static int ArtCanvasSize(int frameSize, double artScale)
        {
            if (frameSize <= 0)
            {
                throw new ArgumentOutOfRangeException("frameSize");
            }
            if (double.IsNaN(artScale) || artScale <= 0.0 || artScale > 1.0)
            {
                throw new ArgumentOutOfRangeException("artScale", "Art scale must be in (0, 1].");
            }

            double art = Math.Round(frameSize * artScale, MidpointRounding.AwayFromZero);
            if (art < 1.0)
            {
                return 1;
            }

            return art > frameSize ? frameSize : (int)art;
        }

        /// <summary>
        /// Centre of cell n, (2n+1)·canvas/(2·grid), with out-of-range values clamped to the first
        /// or last cell.
        /// </summary>
        private static int ToPixel(int gridValue, int grid, int canvasPixels)
        {
            long value = Math.Max(0, Math.Min(grid - 1, gridValue));
            long pixel = ((2 * value + 1) * canvasPixels) / (2L * grid);
            return (int)Math.Max(0L, Math.Min(canvasPixels - 1, pixel));
        }
    }
}

using System;
using MelleVel.Core.Scheme;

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
    /// Places a master's art in a cursor frame the way the apply's self-check expects it
    /// (<see cref="ExpectedCursorHotspot"/>): the art is resized to the art canvas at the frame's
    /// top-left, and the hotspot is the one <see cref="ExpectedCursorHotspot.ForFrame"/> gives.
    /// </summary>
    public static class CursorFrameComposer
    {
        public static ComposedFrame Compose(RgbaImage master, GridHotspot hotspot, int frameSize, double artScale, bool highQuality)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            PixelPoint pixel = ExpectedCursorHotspot.ForFrame(hotspot, frameSize, artScale);
            int canvas = ExpectedCursorHotspot.ArtCanvasSize(frameSize, artScale);
            RgbaImage frame = Resampler.Resize(master, canvas, canvas, highQuality);
            if (canvas != frameSize)
            {
                RgbaImage art = frame;
                frame = new RgbaImage(frameSize, frameSize);
                for (int row = 0; row < canvas; row++)
                {
                    Buffer.BlockCopy(art.Pixels, row * canvas * 4, frame.Pixels, row * frameSize * 4, canvas * 4);
                }
            }

            return new ComposedFrame(frame, pixel.X, pixel.Y);
        }
    }
}

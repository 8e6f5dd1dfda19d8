using MelleVel.Imaging.Png;

namespace MelleVel.Imaging
{
    /// <summary>The PNG codec the core and the app use: this assembly's decoder and encoder.</summary>
    public sealed class PngCodec : IPngCodec
    {
        public RgbaImage Decode(byte[] png, int maxDimension)
        {
            return PngDecoder.Decode(png, maxDimension);
        }

        public byte[] Encode(RgbaImage image)
        {
            return PngEncoder.Encode(image);
        }
    }
}

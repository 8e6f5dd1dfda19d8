/*
 * Holds the validated IHDR fields of a PNG and derives the per-pixel and per-row byte sizes the
 * decoder and pixel expander use. Instances come only from Parse, which checks dimensions against
 * a caller limit and rejects unsupported colour type, bit depth, compression, filter and interlace
 * values before constructing.
 */
using MelleVel.Imaging.Internal;

namespace MelleVel.Imaging.Png
{
    internal sealed class PngHeader
    {
        /// <summary>
        /// Colour type codes as stored in IHDR; Parse accepts only these five.
        /// </summary>
        public const int ColorGrey = 0;
        public const int ColorRgb = 2;
        public const int ColorPalette = 3;
        public const int ColorGreyAlpha = 4;
        public const int ColorRgba = 6;

        private PngHeader(int width, int height, int bitDepth, int colorType, bool interlaced)
        {
            Width = width;
            Height = height;
            BitDepth = bitDepth;
            ColorType = colorType;
            Interlaced = interlaced;
        }

        public int Width { get; }
        public int Height { get; }
        public int BitDepth { get; }
        public int ColorType { get; }
        public bool Interlaced { get; }

        public int Channels
        {
            get
            {
                switch (ColorType)
                {
                    case ColorRgb:
                        return 3;
                    case ColorGreyAlpha:
                        return 2;
                    case ColorRgba:
                        return 4;
                    default:
                        // Grey and palette images carry one sample per pixel; for a palette the
                        // sample is the index.
                        return 1;
                }
            }
        }

        public int BitsPerPixel
        {
            get { return Channels * BitDepth; }
        }

        /// <summary>Defined as the byte distance between pixels in terms of the left neighbour rule.</summary>
        public int FilterUnit
        {
            // Whole bytes per pixel, at least 1; e.g. 1-bit grey gives 1, 8-bit RGB 3, 16-bit RGBA
            // 8.
            get { return System.Math.Max(1, BitsPerPixel / 8); }
        }

        public long RowBytes(int pixelCount)
        {
            // Rounds up to whole bytes and multiplies in long so wide rows at 64 bits per pixel
            // cannot overflow; e.g. 10 pixels at 1 bit take (10 + 7) / 8 = 2 bytes.
            return ((long)pixelCount * BitsPerPixel + 7) / 8;
        }

        public static PngHeader Parse(byte[] data, int offset, int maxDimension)
        {
            // Dimensions are read unsigned and compared as uint, so with a non-negative limit
            // values of 2^31 or more fail the limit check instead of turning negative in the final
            // int cast.
            uint width = ByteOrder.ReadUInt32BigEndian(data, offset);
            uint height = ByteOrder.ReadUInt32BigEndian(data, offset + 4);
            int bitDepth = data[offset + 8];
            int colorType = data[offset + 9];
            int compression = data[offset + 10];
            int filter = data[offset + 11];
            int interlace = data[offset + 12];

            if (width == 0 || height == 0)
            {
                throw new System.FormatException("PNG width and height must be greater than zero.");
            }

            if (width > (uint)maxDimension || height > (uint)maxDimension)
            {
                throw new System.FormatException("PNG dimensions " + width + "x" + height + " exceed the allowed maximum of " + maxDimension + ".");
            }

            bool validDepth;
            // Allowed depths per colour type; any other colour type is rejected here, before the
            // depth check.
            switch (colorType)
            {
                case ColorGrey:
                    validDepth = bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8 || bitDepth == 16;
                    break;
                case ColorPalette:
                    validDepth = bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8;
                    break;
                case ColorRgb:
                case ColorGreyAlpha:
                case ColorRgba:
                    validDepth = bitDepth == 8 || bitDepth == 16;
                    break;
                default:
                    throw new System.FormatException("PNG colour type " + colorType + " is invalid.");
            }

            if (!validDepth)
            {
                throw new System.FormatException("PNG bit depth " + bitDepth + " is invalid for colour type " + colorType + ".");
            }

            if (compression != 0)
            {
                throw new System.FormatException("PNG compression method " + compression + " is not supported.");
            }

            if (filter != 0)
            {
                throw new System.FormatException("PNG filter method " + filter + " is not supported.");
            }

            // 0 means no interlace and 1 means Adam7; only the latter sets Interlaced.
            if (interlace != 0 && interlace != 1)
            {
                throw new System.FormatException("PNG interlace method " + interlace + " is not supported.");
            }

            return new PngHeader((int)width, (int)height, bitDepth, colorType, interlace == 1);
        }
    }
}

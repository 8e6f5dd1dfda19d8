/*
 * Turns rows of reconstructed PNG samples of any supported colour type and bit depth into 8-bit
 * RGBA. The constructor reads palette and transparency data once; ExpandRow then picks a
 * per-colour-type routine, each writing pixelCount pixels destinationStride bytes apart, which
 * lets interlaced passes place pixels straight into the full-size image. Grey and RGB get
 * transparency from a colour key, palette images from per-entry alpha, and the alpha-carrying
 * types from their own samples.
 */
using MelleVel.Imaging.Internal;

namespace MelleVel.Imaging.Png
{
    /// <summary>
    /// Expands one reconstructed PNG row into 8-bit RGBA. Sub-byte grey samples are scaled to the
    /// full range; sixteen-bit samples keep their high byte.
    /// </summary>
    internal sealed class PngPixelExpander
    {
        private readonly PngHeader _header;
        private readonly byte[] _palette;
        private readonly int _paletteCount;
        private readonly byte[] _transparency;
        /// <summary>
        /// -1 can never equal a sample, so without transparency data every grey and RGB pixel stays
        /// opaque; grey uses only _keyRed.
        /// </summary>
        private readonly int _keyRed = -1;
        private readonly int _keyGreen = -1;
        private readonly int _keyBlue = -1;

        public PngPixelExpander(PngHeader header, byte[] palette, byte[] transparency)
        {
            _header = header;
            _palette = palette;
            _paletteCount = palette == null ? 0 : palette.Length / 3;
            _transparency = transparency;

            // Keys are masked to the bit depth and compared with full-precision samples, before
            // 16-bit values are cut to their high byte; at 16 bits the mask is 65535.
            int mask = (1 << header.BitDepth) - 1;
            if (transparency != null && header.ColorType == PngHeader.ColorGrey)
            {
                _keyRed = ByteOrder.ReadUInt16BigEndian(transparency, 0) & mask;
            }
            else if (transparency != null && header.ColorType == PngHeader.ColorRgb)
            {
                _keyRed = ByteOrder.ReadUInt16BigEndian(transparency, 0) & mask;
                _keyGreen = ByteOrder.ReadUInt16BigEndian(transparency, 2) & mask;
                _keyBlue = ByteOrder.ReadUInt16BigEndian(transparency, 4) & mask;
            }
        }

        public void ExpandRow(byte[] raw, int rowOffset, int pixelCount, byte[] destination, int destinationOffset, int destinationStride)
        {
            switch (_header.ColorType)
            {
                case PngHeader.ColorGrey:
                    ExpandGrey(raw, rowOffset, pixelCount, destination, destinationOffset, destinationStride);
                    break;
                case PngHeader.ColorRgb:
                    ExpandRgb(raw, rowOffset, pixelCount, destination, destinationOffset, destinationStride);
                    break;
                case PngHeader.ColorPalette:
                    ExpandPalette(raw, rowOffset, pixelCount, destination, destinationOffset, destinationStride);
                    break;
                case PngHeader.ColorGreyAlpha:
                    ExpandGreyAlpha(raw, rowOffset, pixelCount, destination, destinationOffset, destinationStride);
                    break;
                // Parse admits only five colour types, so this branch receives RGBA images.
                default:
                    ExpandRgba(raw, rowOffset, pixelCount, destination, destinationOffset, destinationStride);
                    break;
            }
        }

        private static int PackedSample(byte[] raw, int rowOffset, int index, int bitDepth)
        {
            // Samples are packed from the most significant bit; e.g. 2-bit index 5 starts at bit
            // 10, so it is byte 1 shifted right by 8 - 2 - 2 = 4 and masked with 3.
            int bitOffset = index * bitDepth;
            int shift = 8 - bitDepth - (bitOffset & 7);
            int mask = (1 << bitDepth) - 1;
            return (raw[rowOffset + (bitOffset >> 3)] >> shift) & mask;
        }

        private void ExpandGrey(byte[] raw, int rowOffset, int pixelCount, byte[] dst, int dstOffset, int dstStride)
        {
            int bitDepth = _header.BitDepth;
            // Maps sub-byte grey onto 0..255 exactly: 1 bit scales by 255, 2 bits by 85, 4 bits by
            // 17, so the largest sample becomes 255.
            int scale = bitDepth == 8 || bitDepth == 16 ? 1 : 255 / ((1 << bitDepth) - 1);

            for (int x = 0; x < pixelCount; x++)
            {
                int sample;
                byte value;
                if (bitDepth == 16)
                {
                    sample = ByteOrder.ReadUInt16BigEndian(raw, rowOffset + x * 2);
                    value = unchecked((byte)(sample >> 8));
                }
                else if (bitDepth == 8)
                {
                    sample = raw[rowOffset + x];
                    value = unchecked((byte)sample);
                }
                else
                {
                    sample = PackedSample(raw, rowOffset, x, bitDepth);
                    value = unchecked((byte)(sample * scale));
                }

                int offset = dstOffset + x * dstStride;
                dst[offset] = value;
                dst[offset + 1] = value;
                dst[offset + 2] = value;
                // The key is compared with the unscaled sample, so a 2-bit key of 3 matches sample
                // 3 even though it is written as 255.
                dst[offset + 3] = sample == _keyRed ? (byte)0 : (byte)255;
            }
        }

        private void ExpandRgb(byte[] raw, int rowOffset, int pixelCount, byte[] dst, int dstOffset, int dstStride)
        {
            bool sixteen = _header.BitDepth == 16;

            for (int x = 0; x < pixelCount; x++)
            {
                int red, green, blue;
                if (sixteen)
                {
                    int source = rowOffset + x * 6;
                    red = ByteOrder.ReadUInt16BigEndian(raw, source);
                    green = ByteOrder.ReadUInt16BigEndian(raw, source + 2);
                    blue = ByteOrder.ReadUInt16BigEndian(raw, source + 4);
                }
                else
                {
                    int source = rowOffset + x * 3;
                    red = raw[source];
                    green = raw[source + 1];
                    blue = raw[source + 2];
                }

                // All three channels must match the key at full precision for the pixel to become
                // transparent.
                bool transparent = red == _keyRed && green == _keyGreen && blue == _keyBlue;
                int destination = dstOffset + x * dstStride;
                dst[destination] = unchecked((byte)(sixteen ? red >> 8 : red));
                dst[destination + 1] = unchecked((byte)(sixteen ? green >> 8 : green));
                dst[destination + 2] = unchecked((byte)(sixteen ? blue >> 8 : blue));
                dst[destination + 3] = transparent ? (byte)0 : (byte)255;
            }
        }

        private void ExpandPalette(byte[] raw, int rowOffset, int pixelCount, byte[] dst, int dstOffset, int dstStride)
        {
            // A palette image without PLTE data fails here, on the first row expanded.
            byte[] palette = _palette ?? throw new System.FormatException("PNG palette image has no PLTE chunk.");

            int bitDepth = _header.BitDepth;
            for (int x = 0; x < pixelCount; x++)
            {
                int index = bitDepth == 8 ? raw[rowOffset + x] : PackedSample(raw, rowOffset, x, bitDepth);
                // Indexes must fall inside the palette's whole RGB triples; a trailing partial
                // entry is not counted.
                if (index >= _paletteCount)
                {
                    throw new System.FormatException("PNG pixel refers to palette entry " + index + " which does not exist.");
                }

                int destination = dstOffset + x * dstStride;
                dst[destination] = palette[index * 3];
                dst[destination + 1] = palette[index * 3 + 1];
                dst[destination + 2] = palette[index * 3 + 2];
                // Entries past the end of the transparency data, or all entries when there is
                // none, are opaque.
                dst[destination + 3] = _transparency != null && index < _transparency.Length
                    ? _transparency[index]
                    : (byte)255;
            }
        }

        private void ExpandGreyAlpha(byte[] raw, int rowOffset, int pixelCount, byte[] dst, int dstOffset, int dstStride)
        {
            // GreyAlpha and RGBA come only in 8 or 16 bits, so samples are 1 or 2 bytes; with 2
            // the first byte read is the big-endian high byte.
            int sampleBytes = _header.BitDepth / 8;
            for (int x = 0; x < pixelCount; x++)
            {
                int source = rowOffset + x * 2 * sampleBytes;
                int destination = dstOffset + x * dstStride;
                byte grey = raw[source];
                dst[destination] = grey;
                dst[destination + 1] = grey;
                dst[destination + 2] = grey;
                // Alpha is the sample right after grey, again its high byte at 16 bits.
                dst[destination + 3] = raw[source + sampleBytes];
            }
        }

        private void ExpandRgba(byte[] raw, int rowOffset, int pixelCount, byte[] dst, int dstOffset, int dstStride)
        {
            int sampleBytes = _header.BitDepth / 8;
            for (int x = 0; x < pixelCount; x++)
            {
                int source = rowOffset + x * 4 * sampleBytes;
                int destination = dstOffset + x * dstStride;
                dst[destination] = raw[source];
                // Channels sit sampleBytes apart, so the same offsets take each channel's high
                // byte at 16 bits.
                dst[destination + 1] = raw[source + sampleBytes];
                dst[destination + 2] = raw[source + 2 * sampleBytes];
                dst[destination + 3] = raw[source + 3 * sampleBytes];
            }
        }
    }
}

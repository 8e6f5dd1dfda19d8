/*
 * Turns PNG bytes into an 8-bit RGBA image: the chunk parser supplies header, compressed data,
 * palette and transparency, the data is inflated into one buffer of filtered scanlines, and
 * DecodePass walks that buffer row by row. Each row is unfiltered in place against the row above,
 * then handed to a PngPixelExpander that writes it into the RGBA array. Interlaced images run
 * seven passes over the same buffer in order, each starting where the last stopped, and the final
 * position must equal the inflated length.
 */
using System;
using MelleVel.Imaging.Internal;

namespace MelleVel.Imaging.Png
{
    internal static class PngDecoder
    {
        /// <summary>
        /// Upper bound in bytes for both the RGBA output and the inflated scanline buffer; the
        /// encoder checks against the same value.
        /// </summary>
        internal const long MaxBufferBytes = 2146435071L;

        /// <summary>
        /// Adam7 pass origins and spacing: pass p covers pixels at x = PassXStart[p] +
        /// k*PassXStep[p] and y = PassYStart[p] + k*PassYStep[p].
        /// </summary>
        private static readonly int[] PassXStart = { 0, 4, 0, 2, 0, 1, 0 };
        private static readonly int[] PassYStart = { 0, 0, 4, 0, 2, 0, 1 };
        private static readonly int[] PassXStep = { 8, 8, 4, 4, 2, 2, 1 };
        private static readonly int[] PassYStep = { 8, 8, 8, 4, 4, 2, 2 };

        public static RgbaImage Decode(byte[] png, int maxDimension)
        {
            PngStructure structure = PngChunkParser.Parse(png, maxDimension);
            PngHeader header = structure.Header;

            long declared = (long)header.Width * header.Height;
            // Compares the pixel count with a quarter of the cap, so multiplying by four below
            // cannot exceed it.
            if (declared > MaxBufferBytes / 4)
            {
                throw new FormatException("PNG image is too large to decode.");
            }

            long rgbaLength = declared * 4;
            long scanlineBytes = ExpectedScanlineBytes(header);
            if (scanlineBytes > MaxBufferBytes)
            {
                throw new FormatException("PNG image is too large to decode.");
            }

            byte[] scanlines = Zlib.Inflate(structure.CompressedData, (int)scanlineBytes);
            byte[] pixels = new byte[(int)rgbaLength];
            PngPixelExpander expander = new PngPixelExpander(header, structure.Palette, structure.Transparency);

            int position = 0;
            if (header.Interlaced)
            {
                for (int pass = 0; pass < 7; pass++)
                {
                    int passWidth = PassSize(header.Width, PassXStart[pass], PassXStep[pass]);
                    int passHeight = PassSize(header.Height, PassYStart[pass], PassYStep[pass]);
                    if (passWidth == 0 || passHeight == 0)
                    {
                        continue;
                    }
                    position = DecodePass(header, expander, scanlines, position, passWidth, passHeight, PassXStart[pass], PassYStart[pass], PassXStep[pass], PassYStep[pass], pixels);
                }
            }
            else
            {
                position = DecodePass(header, expander, scanlines, position, header.Width, header.Height, 0, 0, 1, 1, pixels);
            }

            if (position != scanlines.Length)
            {
                throw new FormatException("PNG scanline data has an unexpected size.");
            }

            return new RgbaImage(header.Width, header.Height, pixels);
        }

        private static int PassSize(int full, int start, int step)
        {
            // Counts the positions start, start+step, ... below full; e.g. full 10, start 4, step
            // 8 gives (10 - 4 + 7) / 8 = 1, and full 4, start 4 gives 0.
            return full > start ? (full - start + step - 1) / step : 0;
        }

        private static long ExpectedScanlineBytes(PngHeader header)
        {
            if (!header.Interlaced)
            {
                return (1 + header.RowBytes(header.Width)) * header.Height;
            }

            long total = 0;
            for (int pass = 0; pass < 7; pass++)
            {
                int passWidth = PassSize(header.Width, PassXStart[pass], PassXStep[pass]);
                int passHeight = PassSize(header.Height, PassYStart[pass], PassYStep[pass]);
                if (passWidth == 0 || passHeight == 0)
                {
                    continue;
                }

                // Each row carries one filter-type byte before its packed samples; e.g. a 3-pixel
                // 8-bit RGB row is 1 + 9 = 10 bytes. Empty passes add nothing, matching Decode,
                // which skips them.
                total += (1 + header.RowBytes(passWidth)) * passHeight;
            }

            return total;
        }

        private static int DecodePass(PngHeader header, PngPixelExpander expander, byte[] scanlines, int position, int passWidth, int passHeight, int xStart, int yStart, int xStep, int yStep, byte[] pixels)
        {
            int rowBytes = (int)header.RowBytes(passWidth);
            int unit = header.FilterUnit;
            // -1 tells the filters there is no row above, so the first row of every pass predicts
            // from zeros.
            int previous = -1;
            for (int row = 0; row < passHeight; row++)
            {
                int filter = scanlines[position];
                int rowOffset = position + 1;
                // Reconstructs in place; the row above was reconstructed in the previous
                // iteration, which Up, Average and Paeth rely on.
                PngFilters.Reconstruct(filter, scanlines, rowOffset, previous, rowBytes, unit);

                // Row k of a pass maps to image pixel (xStart, yStart + k*yStep) and later pixels
                // land xStep*4 bytes apart; e.g. pass 1, row 1 starts at ((8*Width) + 4)*4.
                int destinationOffset = ((yStart + row * yStep) * header.Width + xStart) * 4;
                expander.ExpandRow(scanlines, rowOffset, passWidth, pixels, destinationOffset, xStep * 4);

                previous = rowOffset;
                position = rowOffset + rowBytes;
            }

            return position;
        }
    }
}

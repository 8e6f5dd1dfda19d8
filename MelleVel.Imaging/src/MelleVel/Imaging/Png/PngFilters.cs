/*
 * Implements the five PNG byte predictors, None, Sub, Up, Average and Paeth, in both directions
 * over flat byte arrays addressed by row offsets. Rows are treated as bytes, with unit giving how
 * far back the left neighbour lies, and a negative previous-row offset stands for a row of zeros.
 */
using System;

namespace MelleVel.Imaging.Png
{
    /// <summary>
    /// PNG per-scanline filtering. The reconstruct direction works on the filtered bytes
    /// already inflated out of the stream; the apply direction exists only to let the
    /// encoder try every filter and keep the one whose output is most compressible.
    /// </summary>
    internal static class PngFilters
    {
        public const int None = 0;
        public const int Sub = 1;
        public const int Up = 2;
        public const int Average = 3;
        public const int Paeth = 4;

        /// <param name="unit">Bytes per pixel.</param>
        public static void Reconstruct(int filterType, byte[] buffer, int rowOffset, int previousRowOffset, int rowBytes, int unit)
        {
            switch (filterType)
            {
                case None:
                    break;

                case Sub:
                    // Left-to-right order matters: each byte adds the already reconstructed byte
                    // unit places earlier, and the first unit bytes have no left neighbour and
                    // stay as they are.
                    for (int i = unit; i < rowBytes; i++)
                    {
                        buffer[rowOffset + i] = unchecked((byte)(buffer[rowOffset + i] + buffer[rowOffset + i - unit]));
                    }
                    break;

                case Up:
                    // Without a row above the prediction is zero, so the row is left unchanged.
                    if (previousRowOffset < 0)
                    {
                        break;
                    }

                    for (int i = 0; i < rowBytes; i++)
                    {
                        buffer[rowOffset + i] = unchecked((byte)(buffer[rowOffset + i] + buffer[previousRowOffset + i]));
                    }
                    break;

                case Average:
                    for (int i = 0; i < rowBytes; i++)
                    {
                        int left = i >= unit ? buffer[rowOffset + i - unit] : 0;
                        int up = previousRowOffset >= 0 ? buffer[previousRowOffset + i] : 0;
                        // The sum is taken in int, at most 510, before halving, so it cannot wrap;
                        // e.g. stored 10, left 100, up 51 gives 10 + 75 = 85, and results wrap
                        // modulo 256.
                        buffer[rowOffset + i] = unchecked((byte)(buffer[rowOffset + i] + ((left + up) >> 1)));
                    }
                    break;

                case Paeth:
                    for (int i = 0; i < rowBytes; i++)
                    {
                        int left = i >= unit ? buffer[rowOffset + i - unit] : 0;
                        int up = previousRowOffset >= 0 ? buffer[previousRowOffset + i] : 0;
                        int upLeft = i >= unit && previousRowOffset >= 0 ? buffer[previousRowOffset + i - unit] : 0;
                        buffer[rowOffset + i] = unchecked((byte)(buffer[rowOffset + i] + PaethPredictor(left, up, upLeft)));
                    }
                    break;

                default:
                    throw new FormatException("PNG scanline uses the invalid filter type " + filterType + ".");
            }
        }

        /// <summary>
        /// Filters one scanline into <paramref name="destination"/> and returns a score (sum of signed
        /// byte magnitudes) for choosing the least surprising result.
        /// </summary>
        public static long Apply(int filterType, byte[] raw, int rowOffset, int previousRowOffset, int rowBytes, int unit, byte[] destination, int destinationOffset)
        {
            long score = 0;
            for (int i = 0; i < rowBytes; i++)
            {
                int x = raw[rowOffset + i];
                int left = i >= unit ? raw[rowOffset + i - unit] : 0;
                // Predictions read the raw input rather than destination, matching what
                // Reconstruct sees once earlier bytes are restored.
                int up = previousRowOffset >= 0 ? raw[previousRowOffset + i] : 0;

                int prediction;
                switch (filterType)
                {
                    case None:
                        prediction = 0;
                        break;
                    case Sub:
                        prediction = left;
                        break;
                    case Up:
                        prediction = up;
                        break;
                    case Average:
                        prediction = (left + up) >> 1;
                        break;
                    case Paeth:
                        int upLeft = i >= unit && previousRowOffset >= 0 ? raw[previousRowOffset + i - unit] : 0;
                        prediction = PaethPredictor(left, up, upLeft);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("filterType");
                }

                byte value = unchecked((byte)(x - prediction));
                destination[destinationOffset + i] = value;
                // Bytes are read as signed: 3 scores 3, 250 scores 6 and 128 scores 128, so rows
                // near zero in either direction score lowest.
                score += value < 128 ? value : 256 - value;
            }

            return score;
        }

        private static int PaethPredictor(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            // Picks whichever of left, up and upper-left is closest to left + up - upperLeft,
            // preferring left, then up, on ties; e.g. 50, 60, 40 gives p = 70 and distances 20,
            // 10, 30, so up (60) wins.
            return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
        }
    }
}

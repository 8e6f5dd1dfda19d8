/*
 * Writes an RgbaImage as a PNG file: each row is filtered with whichever of the five filters
 * scores lowest, the filtered rows are deflated as one IDAT payload, and the result is framed as
 * signature, IHDR, IDAT and IEND chunks. WriteChunk adds the big-endian length before each chunk
 * and the CRC over type and data after it.
 */
using System.IO;
using MelleVel.Imaging.Internal;

namespace MelleVel.Imaging.Png
{
    internal static class PngEncoder
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Encodes an image as an 8-bit RGBA, non-interlaced PNG.</summary>
        public static byte[] Encode(RgbaImage image)
        {
            int width = image.Width;
            int height = image.Height;
            long rowBytesLong = (long)width * 4;
            // Each scanline is one filter byte plus 4*width bytes; keeping the total under the
            // decoder's cap also keeps the int arithmetic in FilterRows from overflowing and means
            // the decoder's size checks accept the result.
            if ((rowBytesLong + 1) * height > PngDecoder.MaxBufferBytes)
            {
                throw new System.ArgumentException("Image is too large to encode as PNG.", "image");
            }

            int rowBytes = (int)rowBytesLong;
            byte[] scanlines = FilterRows(image.Pixels, rowBytes, height);

            byte[] header = new byte[13];
            ByteOrder.WriteUInt32BigEndian(header, 0, (uint)width);
            ByteOrder.WriteUInt32BigEndian(header, 4, (uint)height);
            header[8] = 8;       // bit depth
            header[9] = PngHeader.ColorRgba;
            header[10] = 0;      // compression method
            header[11] = 0;      // filter method
            header[12] = 0;      // no interlace

            byte[] idat = Zlib.Deflate(scanlines);

            // Capacity is exact: 8 signature bytes, 12 bytes of length, type and CRC for each of
            // three chunks (12 + 24), plus the IHDR and IDAT payloads.
            using (MemoryStream output = new MemoryStream(Signature.Length + 12 + header.Length + idat.Length + 24))
            {
                output.Write(Signature, 0, Signature.Length);
                WriteChunk(output, "IHDR", header);
                WriteChunk(output, "IDAT", idat);
                WriteChunk(output, "IEND", new byte[0]);
                return output.ToArray();
            }
        }

        private static byte[] FilterRows(byte[] pixels, int rowBytes, int height)
        {
            byte[] scanlines = new byte[(rowBytes + 1) * height];
            byte[] current = new byte[rowBytes];
            byte[] best = new byte[rowBytes];

            for (int y = 0; y < height; y++)
            {
                int rowOffset = y * rowBytes;
                // Offsets index the unfiltered pixel array, so Up, Average and Paeth predict from
                // raw neighbours, as a decoder will see them after reconstruction; -1 marks the
                // first row.
                int previousOffset = y == 0 ? -1 : rowOffset - rowBytes;

                int bestType = PngFilters.None;
                long bestScore = long.MaxValue;

                for (int filterType = PngFilters.None; filterType <= PngFilters.Paeth; filterType++)
                {
                    long score = PngFilters.Apply(filterType, pixels, rowOffset, previousOffset, rowBytes, 4, current, 0);
                    // Strict comparison keeps the lower filter type on ties, so None wins when all
                    // scores are equal.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestType = filterType;

                        // Swapping keeps the winner in best and lets the next trial overwrite the
                        // loser without allocating.
                        byte[] swap = best;
                        best = current;
                        current = swap;
                    }
                }

                int target = y * (rowBytes + 1);
                scanlines[target] = (byte)bestType;
                System.Buffer.BlockCopy(best, 0, scanlines, target + 1, rowBytes);
            }

            return scanlines;
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
            {
                typeAndData[i] = (byte)type[i];
            }

            System.Buffer.BlockCopy(data, 0, typeAndData, 4, data.Length);

            byte[] lengthAndCrc = new byte[4];
            // The length field counts only the data, while the CRC below covers type and data; the
            // four-byte buffer is reused for both.
            ByteOrder.WriteUInt32BigEndian(lengthAndCrc, 0, (uint)data.Length);
            output.Write(lengthAndCrc, 0, 4);

            output.Write(typeAndData, 0, typeAndData.Length);

            ByteOrder.WriteUInt32BigEndian(lengthAndCrc, 0, Crc32.Compute(typeAndData, 0, typeAndData.Length));
            output.Write(lengthAndCrc, 0, 4);
        }
    }
}

/*
 * Adds and removes zlib framing around the framework's raw DeflateStream. Deflate writes the fixed
 * header, the compressed bytes and the Adler-32 of the input. Inflate checks the header,
 * decompresses into a buffer of the caller's stated size and then compares the checksum. Both use
 * ByteOrder for the big-endian trailer and share the Adler32 helper.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace MelleVel.Imaging.Internal
{
    /// <summary>
    /// zlib streams (RFC 1950) around DeflateStream: the two-byte header and the Adler-32 trailer.
    /// </summary>
    internal static class Zlib
    {
        public static byte[] Deflate(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // CM = 8, CINFO = 7 (32 KiB window), default level; 0x789C is divisible by 31.
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                // leaveOpen is true so that disposing the DeflateStream flushes the final block
                // without closing output, which receives the trailer next.
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }

                byte[] trailer = new byte[4];
                // The Adler-32 covers the uncompressed input.
                ByteOrder.WriteUInt32BigEndian(trailer, 0, Adler32(data));
                output.Write(trailer, 0, 4);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Inflates exactly <paramref name="expectedLength"/> bytes; corrupt, short or overlong data
        /// throws FormatException, and no more than expectedLength + 1 bytes are ever produced.
        /// </summary>
        public static byte[] Inflate(byte[] zlibData, int expectedLength)
        {
            // Six bytes is the smallest possible frame: two header bytes plus the four-byte
            // trailer.
            if (zlibData == null || zlibData.Length < 6)
            {
                throw new FormatException("zlib data is too short.");
            }

            int cmf = zlibData[0];
            int flg = zlibData[1];
            // Rejects any method other than deflate, a window above 32 KiB, a header that fails
            // the multiple-of-31 check, and a preset dictionary flag (FDICT), since no dictionary
            // is supplied.
            if ((cmf & 0x0F) != 8 || (cmf >> 4) > 7 || ((cmf << 8) | flg) % 31 != 0 || (flg & 0x20) != 0)
            {
                throw new FormatException("zlib header is invalid.");
            }

            byte[] result = new byte[expectedLength];
            int total = 0;
            try
            {
                // The inner stream skips the header and stops before the trailer, so DeflateStream
                // sees only the raw deflate data.
                using (MemoryStream input = new MemoryStream(zlibData, 2, zlibData.Length - 6))
                using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
                {
                    int read;
                    // Read can return fewer bytes than requested, so it loops until the buffer is
                    // full or the stream ends.
                    while (total < expectedLength && (read = inflate.Read(result, total, expectedLength - total)) > 0)
                    {
                        total += read;
                    }

                    // A one-byte probe after a full buffer catches data that inflates to more than
                    // expected.
                    if (total == expectedLength && inflate.Read(new byte[1], 0, 1) > 0)
                    {
                        throw new FormatException("zlib data inflates past the expected length.");
                    }
                }
            }
            catch (InvalidDataException e)
            {
                // DeflateStream reports bad data as InvalidDataException, which is rethrown as
                // FormatException so callers handle a single exception type.
                throw new FormatException("zlib data is corrupt.", e);
            }

            if (total != expectedLength)
            {
                throw new FormatException("zlib data ends before the expected length.");
            }

            if (Adler32(result) != ByteOrder.ReadUInt32BigEndian(zlibData, zlibData.Length - 4))
            {
                throw new FormatException("zlib Adler-32 checksum does not match.");
            }

            return result;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Both sums stay below 65521. The single byte 1 gives a = 2 and b = 2, so the
                // result is 0x00020002; empty input gives 1.
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }

            return (b << 16) | a;
        }
    }
}

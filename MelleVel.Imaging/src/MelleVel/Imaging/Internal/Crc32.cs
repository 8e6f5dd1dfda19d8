/*
 * Computes a table-driven CRC over a slice of an array, with one table lookup per byte. The table
 * is built once, when the class is first used.
 */
namespace MelleVel.Imaging.Internal
{
    /// <summary>
    /// The CRC-32 of PNG and zlib: reflected polynomial 0xEDB88320, initial and final xor 0xFFFFFFFF.
    /// </summary>
    internal static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
            {
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            // A count of zero gives 0, because the initial and final xor cancel.
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    // Each table entry is its index run through eight bit steps of the reflected
                    // division.
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}

/*
 * Reads and writes big-endian integers in byte arrays, the byte order that PNG and zlib fields
 * use; the only bounds checks are the array's own.
 */
namespace MelleVel.Imaging.Internal
{
    internal static class ByteOrder
    {
        public static uint ReadUInt32BigEndian(byte[] data, int offset)
        {
            // Bytes 0x12, 0x34, 0x56, 0x78 read as 0x12345678; WriteUInt32BigEndian below writes
            // them back in the same order.
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        public static int ReadUInt16BigEndian(byte[] data, int offset)
        {
            // Bytes 0x01, 0x02 give 258.
            return (data[offset] << 8) | data[offset + 1];
        }

        public static void WriteUInt32BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}

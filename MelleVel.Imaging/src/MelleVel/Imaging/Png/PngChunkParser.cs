/*
 * Walks a PNG byte array chunk by chunk and returns a PngStructure holding the header, optional
 * copies of the palette and transparency data, and the joined IDAT data. Each chunk's length is
 * checked against the remaining bytes, and its CRC over type and data, before its contents are
 * used. IHDR must come first and goes to PngHeader.Parse with the caller's dimension limit. PLTE
 * and tRNS must come before the first IDAT, and parsing returns at IEND without reading anything
 * after it.
 */
using System;
using System.IO;
using System.Text;
using MelleVel.Imaging.Internal;

namespace MelleVel.Imaging.Png
{
    /// <summary>
    /// Splits a PNG into its chunks, checking the signature, lengths, CRCs and chunk order. The
    /// input is untrusted; anything wrong throws FormatException.
    /// </summary>
    internal static class PngChunkParser
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static PngStructure Parse(byte[] png, int maxDimension)
        {
            if (png == null || png.Length < Signature.Length)
            {
                throw new FormatException("Data is too short to be a PNG.");
            }

            for (int i = 0; i < Signature.Length; i++)
            {
                if (png[i] != Signature[i])
                {
                    throw new FormatException("PNG signature is missing.");
                }
            }

            PngStructure structure = new PngStructure();
            // IDAT chunks are appended in file order, because the compressed stream may be split
            // across several of them.
            MemoryStream idat = new MemoryStream();
            bool sawIdat = false;
            int offset = Signature.Length;
            while (true)
            {
                // Every chunk needs at least 12 bytes, for length, type and CRC, even when it has
                // no data.
                if (png.Length - offset < 12)
                {
                    throw new FormatException("PNG ends before its IEND chunk.");
                }

                uint length = ByteOrder.ReadUInt32BigEndian(png, offset);
                // The length is unsigned, so values above int.MaxValue are refused before the
                // cast; the remaining-bytes bound keeps the CRC read inside the array.
                if (length > int.MaxValue || length > png.Length - offset - 12)
                {
                    throw new FormatException("PNG chunk length runs past the end of the data.");
                }

                string type = Encoding.ASCII.GetString(png, offset + 4, 4);
                int dataOffset = offset + 8;
                int dataLength = (int)length;
                // The CRC covers the four type bytes and the data, not the length field.
                if (Crc32.Compute(png, offset + 4, dataLength + 4) != ByteOrder.ReadUInt32BigEndian(png, dataOffset + dataLength))
                {
                    throw new FormatException("PNG chunk " + type + " has a bad CRC.");
                }

                // The offset advances before the type checks, so skipped chunks need no extra
                // step.
                offset = dataOffset + dataLength + 4;
                // Until IHDR is seen any other chunk fails, which also ensures Header is set in
                // every later case.
                if (structure.Header == null && type != "IHDR")
                {
                    throw new FormatException("PNG does not start with IHDR.");
                }

                switch (type)
                {
                    case "IHDR":
                        // Only one IHDR is allowed, and it must be exactly 13 bytes.
                        if (structure.Header != null || dataLength != 13)
                        {
                            throw new FormatException("PNG IHDR chunk is invalid.");
                        }

                        structure.Header = PngHeader.Parse(png, dataOffset, maxDimension);
                        break;
                    case "PLTE":
                        // PLTE may appear once, before IDAT, with 1 to 256 three-byte entries, so
                        // 768 bytes is the largest length allowed.
                        if (structure.Palette != null || sawIdat || dataLength == 0 || dataLength % 3 != 0 || dataLength > 256 * 3)
                        {
                            throw new FormatException("PNG PLTE chunk is invalid.");
                        }

                        structure.Palette = Slice(png, dataOffset, dataLength);
                        break;
                    case "tRNS":
                        // tRNS may appear once, before IDAT, with a length its colour type allows.
                        if (structure.Transparency != null || sawIdat || !TransparencyFits(structure, dataLength))
                        {
                            throw new FormatException("PNG tRNS chunk is invalid.");
                        }

                        structure.Transparency = Slice(png, dataOffset, dataLength);
                        break;
                    case "IDAT":
                        sawIdat = true;
                        idat.Write(png, dataOffset, dataLength);
                        break;
                    case "IEND":
                        if (!sawIdat)
                        {
                            throw new FormatException("PNG has no IDAT chunk.");
                        }

                        // A palette image (colour type 3) cannot be decoded without its PLTE.
                        if (structure.Header.ColorType == PngHeader.ColorPalette && structure.Palette == null)
                        {
                            throw new FormatException("PNG palette image has no PLTE chunk.");
                        }

                        structure.CompressedData = idat.ToArray();
                        return structure;
                    default:
                        // Bit 5 of the first letter clear marks a critical chunk this decoder cannot skip.
                        if ((png[dataOffset - 4] & 0x20) == 0)
                        {
                            throw new FormatException("PNG has an unknown critical chunk " + type + ".");
                        }

                        break;
                }
            }
        }

        private static bool TransparencyFits(PngStructure structure, int length)
        {
            // Grey carries one 16-bit sample (2 bytes) and RGB three (6 bytes). Palette images
            // allow at most one alpha byte per palette entry, so a PLTE must come first. Any other
            // colour type gets no tRNS.
            switch (structure.Header.ColorType)
            {
                case PngHeader.ColorGrey:
                    return length == 2;
                case PngHeader.ColorRgb:
                    return length == 6;
                case PngHeader.ColorPalette:
                    return structure.Palette != null && length <= structure.Palette.Length / 3;
                default:
                    return false;
            }
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            // Copies the bytes, so the structure does not share the input array.
            byte[] copy = new byte[count];
            Buffer.BlockCopy(data, offset, copy, 0, count);
            return copy;
        }
    }
}

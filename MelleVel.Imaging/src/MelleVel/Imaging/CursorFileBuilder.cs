/*
 * Writes a Windows .cur cursor file into a byte array. BuildCur validates the options, then
 * composes and encodes every frame first so that each image's length is known. It then writes the
 * 6-byte header, one 16-byte directory entry per frame, and the frame images in the same order.
 * Each entry's offset is the running total of the header, the directory and the images before it.
 * EncodeDib builds the bitmap form used for frames below the PNG threshold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelleVel.Imaging.Png;

namespace MelleVel.Imaging
{
    /// <summary>
    /// Builds a .cur file with one frame per requested size, each composed by
    /// <see cref="CursorFrameComposer"/> and carrying its hotspot. Frames below
    /// <see cref="CursorBuildOptions.PngFrameMinSize"/> are 32-bit BGRA DIBs with an AND mask;
    /// frames from that size up are PNG.
    /// </summary>
    public sealed class CursorFileBuilder : ICursorFileBuilder
    {
        /// <summary>
        /// Byte sizes of the ICONDIR header, of each ICONDIRENTRY and of the BITMAPINFOHEADER; the
        /// offset arithmetic below depends on them.
        /// </summary>
        private const int DirectoryHeaderSize = 6;
        private const int DirectoryEntrySize = 16;
        private const int BitmapInfoHeaderSize = 40;

        public byte[] BuildCur(RgbaImage master, GridHotspot hotspot, CursorBuildOptions options)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            IReadOnlyList<int> sizes = options.FrameSizes;
            if (sizes == null || sizes.Count == 0)
            {
                throw new ArgumentException("At least one frame size is required.", "options");
            }

            // The directory stores width and height in one byte each, 0 meaning 256.
            foreach (int size in sizes)
            {
                if (size < 1 || size > 256)
                {
                    throw new ArgumentOutOfRangeException("options", "Frame sizes must be 1..256.");
                }
            }

            // Frames are composed and encoded before anything is written, because every directory
            // entry needs its image's length and offset.
            ComposedFrame[] frames = new ComposedFrame[sizes.Count];
            byte[][] images = new byte[sizes.Count][];
            for (int i = 0; i < sizes.Count; i++)
            {
                frames[i] = CursorFrameComposer.Compose(master, hotspot, sizes[i], options.ArtScale, true);
                // A size equal to PngFrameMinSize is stored as PNG.
                images[i] = sizes[i] >= options.PngFrameMinSize
                    ? PngEncoder.Encode(frames[i].Image)
                    : EncodeDib(frames[i].Image);
            }

            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                // Header fields are reserved 0, resource type 2 (cursor) and then the frame count;
                // BinaryWriter writes them little-endian, as the format requires.
                writer.Write((ushort)0);
                writer.Write((ushort)2);
                writer.Write((ushort)sizes.Count);

                // Images start right after the directory. With two frames the first image is at 6
                // + 2 × 16 = 38, and a 1000-byte first image puts the second at 1038.
                int offset = DirectoryHeaderSize + DirectoryEntrySize * sizes.Count;
                for (int i = 0; i < sizes.Count; i++)
                {
                    // 256 does not fit in a byte, so it is written as 0; the same byte serves as
                    // width and height because the frames are square.
                    byte sizeByte = (byte)(sizes[i] == 256 ? 0 : sizes[i]);
                    writer.Write(sizeByte);
                    writer.Write(sizeByte);
                    // The color count and the reserved byte are both 0.
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    // In a .cur the planes and bit count fields hold the hotspot.
                    writer.Write((ushort)frames[i].HotspotX);
                    writer.Write((ushort)frames[i].HotspotY);
                    // The image length and the offset are 32-bit fields.
                    writer.Write(images[i].Length);
                    writer.Write(offset);
                    offset += images[i].Length;
                }

                // Images are written in directory order, which matches the offsets computed above.
                foreach (byte[] image in images)
                {
                    writer.Write(image);
                }

                writer.Flush();
                return output.ToArray();
            }
        }

        /// <summary>
        /// BITMAPINFOHEADER with the doubled height, bottom-up straight-alpha BGRA rows, then the
        /// 1-bit AND mask (set where the pixel is fully transparent), rows padded to 4 bytes.
        /// </summary>
        private static byte[] EncodeDib(RgbaImage image)
        {
            int width = image.Width;
            int height = image.Height;
            // Four bytes per pixel, so each colour row is already a multiple of 4 bytes and needs
            // no padding.
            int colorBytes = width * height * 4;
            // Mask rows hold one bit per pixel, rounded up to whole 32-bit words: width 24 or 32
            // gives 4 bytes, and width 48 gives 8.
            int maskStride = ((width + 31) / 32) * 4;
            int maskBytes = maskStride * height;
            byte[] dib = new byte[BitmapInfoHeaderSize + colorBytes + maskBytes];

            // The writer fills only the first 24 header bytes; the remaining fields (resolution
            // and palette counts) stay zero from the new array.
            using (BinaryWriter header = new BinaryWriter(new MemoryStream(dib)))
            {
                header.Write(BitmapInfoHeaderSize);
                header.Write(width);
                // The height counts the colour bitmap and the AND mask together, so a 32-pixel
                // frame records 64.
                header.Write(height * 2);
                header.Write((ushort)1);
                header.Write((ushort)32);
                // Compression 0 means uncompressed RGB; it is followed by the size of the pixel
                // and mask data.
                header.Write(0);
                header.Write(colorBytes + maskBytes);
            }

            byte[] pixels = image.Pixels;
            int maskStart = BitmapInfoHeaderSize + colorBytes;
            for (int y = 0; y < height; y++)
            {
                int source = y * width * 4;
                // DIB rows are bottom-up, so source row 0 lands in the last row.
                int row = height - 1 - y;
                int target = BitmapInfoHeaderSize + row * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int s = source + x * 4;
                    int t = target + x * 4;
                    // RGBA is swapped to BGRA, and alpha stays straight rather than premultiplied.
                    dib[t] = pixels[s + 2];
                    dib[t + 1] = pixels[s + 1];
                    dib[t + 2] = pixels[s];
                    dib[t + 3] = pixels[s + 3];
                    if (pixels[s + 3] == 0)
                    {
                        // The mask is zero from allocation, so only fully transparent pixels set a
                        // bit, highest bit first: x = 10 sets 0x20 in the row's second byte.
                        dib[maskStart + row * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }

            return dib;
        }
    }
}

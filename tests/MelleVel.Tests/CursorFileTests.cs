/*
 * Checks the bytes CursorFileBuilder.BuildCur writes against the .cur layout. The layout is a
 * 6-byte header, then one 16-byte directory entry per frame size that carries the hotspot. Each
 * frame is either a 32-bit bottom-up DIB with an AND mask or, from a set size up, a PNG. Each
 * frame's hotspot is compared with ExpectedCursorHotspot.ForLoad for that size. Invalid options
 * must raise ArgumentException, and a last case checks that Resampler keeps edge colour when
 * shrinking.
 */
using MelleVel.Core.Scheme;
using MelleVel.Imaging;
using Xunit;

namespace MelleVel.Tests;

public class CursorFileTests
{
    /// <summary>
    /// Fills every RGBA pixel with red 200, green 40 and alpha 255. The blue byte is not written,
    /// and the frame checks below expect it to read 0.
    /// </summary>
    private static RgbaImage Opaque(int size)
    {
        var image = new RgbaImage(size, size);
        for (int i = 0; i < image.Pixels.Length; i += 4)
        {
            image.Pixels[i] = 200;
            image.Pixels[i + 1] = 40;
            image.Pixels[i + 3] = 255;
        }
        return image;
    }

    /// <summary>
    /// U16 joins two bytes little-endian, the order the header and directory fields are stored in.
    /// </summary>
    private static int U16(byte[] b, int o) => b[o] | b[o + 1] << 8;
    private static int I32(byte[] b, int o) => BitConverter.ToInt32(b, o);

    [Fact]
    public void CurHasAFramePerSizeWithTheHotspotTheSelfCheckExpects()
    {
        var hotspot = new GridHotspot(3, 12, 16);
        // An ArtScale under 1 leaves part of each frame empty, which the bottom-right checks below
        // rely on.
        var options = new CursorBuildOptions { ArtScale = 0.75 };
        var cur = new CursorFileBuilder().BuildCur(Opaque(100), hotspot, options);

        // Reserved word 0, then type 2 for a cursor, then the frame count.
        Assert.Equal(0, U16(cur, 0));
        Assert.Equal(2, U16(cur, 2));
        Assert.Equal(options.FrameSizes.Count, U16(cur, 4));
        for (int i = 0; i < options.FrameSizes.Count; i++)
        {
            int size = options.FrameSizes[i], entry = 6 + 16 * i;
            var expected = ExpectedCursorHotspot.ForLoad(hotspot, options, size);
            // The one-byte width holds 0 for a 256-pixel frame.
            Assert.Equal(size, cur[entry] == 0 ? 256 : cur[entry]);
            // In a cursor entry the two words at +4 and +6 hold the hotspot X and Y.
            Assert.Equal(expected.Hotspot.X, U16(cur, entry + 4));
            Assert.Equal(expected.Hotspot.Y, U16(cur, entry + 6));

            // AND-mask rows are 1 bit per pixel padded to 32 bits, so a 48-pixel row takes (48 +
            // 31) / 32 * 4 = 8 bytes.
            int dib = I32(cur, entry + 12), maskStride = (size + 31) / 32 * 4;
            // Entry size is the 40-byte header plus 4 bytes per pixel plus the mask; for 32 pixels
            // that is 40 + 4096 + 128 = 4264.
            Assert.Equal(40 + size * size * 4 + maskStride * size, I32(cur, entry + 8));
            Assert.Equal(size, I32(cur, dib + 4));
            // The DIB height counts the colour rows and the mask rows together, hence twice the
            // size.
            Assert.Equal(size * 2, I32(cur, dib + 8));
            Assert.Equal(32, U16(cur, dib + 14));
            // Bottom-up rows: the art sits at the top-left, the bottom-right corner stays clear
            // and is set in the AND mask.
            int topLeft = dib + 40 + (size - 1) * size * 4;
            Assert.Equal(new byte[] { 0, 40, 200, 255 }, cur.Skip(topLeft).Take(4).ToArray());
            // Byte 3 of the last pixel in the first stored row is the bottom-right pixel's alpha.
            Assert.Equal(0, cur[dib + 40 + (size - 1) * 4 + 3]);
            // The mask follows the pixels and is bottom-up too. The bit for column size - 1 sits
            // in byte (size - 1) / 8 with the high bit first, so for 32 pixels it is byte 3, bit
            // 0x01.
            int maskBottomRight = dib + 40 + size * size * 4 + (size - 1) / 8;
            Assert.NotEqual(0, cur[maskBottomRight] & (0x80 >> ((size - 1) % 8)));
        }
    }

    [Fact]
    public void FramesFromPngFrameMinSizeArePng()
    {
        // With PngFrameMinSize 256 only the 256 frame is stored as PNG; the 48 frame stays a DIB.
        var options = new CursorBuildOptions { FrameSizes = new[] { 48, 256 }, PngFrameMinSize = 256 };
        var cur = new CursorFileBuilder().BuildCur(Opaque(64), new GridHotspot(0, 0, 16), options);

        // Cuts out the second entry's data using its offset (+12) and length (+8), then decodes
        // it.
        var png = cur.Skip(I32(cur, 6 + 16 + 12)).Take(I32(cur, 6 + 16 + 8)).ToArray();
        var frame = new PngCodec().Decode(png, 1024);
        Assert.Equal(256, frame.Width);
        // The first frame's data begins with 40, the DIB header size, so it is not PNG.
        Assert.Equal(40, I32(cur, I32(cur, 6 + 12)));
    }

    [Fact]
    public void BadBuildInputIsAnArgumentException()
    {
        var builder = new CursorFileBuilder();
        var master = Opaque(32);
        var hotspot = new GridHotspot(1, 1, 16);
        // Each call breaks one rule: an art scale above 1, no sizes, a size above 256, or a
        // default GridHotspot.
        Assert.ThrowsAny<ArgumentException>(() => builder.BuildCur(master, hotspot, new CursorBuildOptions { ArtScale = 1.5 }));
        Assert.ThrowsAny<ArgumentException>(() => builder.BuildCur(master, hotspot, new CursorBuildOptions { FrameSizes = new int[0] }));
        Assert.ThrowsAny<ArgumentException>(() => builder.BuildCur(master, hotspot, new CursorBuildOptions { FrameSizes = new[] { 300 } }));
        Assert.ThrowsAny<ArgumentException>(() => builder.BuildCur(master, default, new CursorBuildOptions()));
    }

    [Fact]
    public void ShrinkingKeepsTheColourOfSemiTransparentEdges()
    {
        // Two pixels: opaque red, then fully transparent black.
        var source = new RgbaImage(2, 1, new byte[] { 255, 0, 0, 255, 0, 0, 0, 0 });
        var shrunk = Resampler.Resize(source, 1, 1, true);
        // A plain average would give 128, 0, 0. The expected 255, 0, 0 shows colour is weighted by
        // alpha, while alpha itself averages to 128.
        Assert.Equal(new byte[] { 255, 0, 0, 128 }, shrunk.Pixels);
    }
}

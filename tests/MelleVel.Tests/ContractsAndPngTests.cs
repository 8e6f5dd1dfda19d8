/*
 * Tests that PNG encoding and decoding give back the same pixels, that damaged or oversized PNG
 * input throws FormatException, and that API role keys map to cursor roles only when the case
 * matches exactly.
 */
using MelleVel.Imaging;
using Xunit;

namespace MelleVel.Tests;

public class ContractsAndPngTests
{
    private static RgbaImage Picture()
    {
        var image = new RgbaImage(5, 3);
        // Fills the pixels with a byte pattern that wraps past 255, so neighbouring values differ.
        for (int i = 0; i < image.Pixels.Length; i++) image.Pixels[i] = (byte)(i * 37 + 11);
        return image;
    }

    [Fact]
    public void EncodedPictureDecodesToTheSamePixels()
    {
        var codec = new PngCodec();
        var source = Picture();
        // The second argument is the allowed maximum. The call at 4 below shows that a small value
        // refuses this picture.
        var decoded = codec.Decode(codec.Encode(source), 1024);
        Assert.Equal(source.Width, decoded.Width);
        Assert.Equal(source.Height, decoded.Height);
        Assert.Equal(source.Pixels, decoded.Pixels);
    }

    [Fact]
    public void DamagedPngGivesFormatException()
    {
        var codec = new PngCodec();
        var png = codec.Encode(Picture());
        var badCrc = (byte[])png.Clone();
        // A flipped bit in the header data no longer matches the chunk's stored CRC.
        badCrc[20] ^= 0x40; // inside IHDR's data
        Assert.Throws<FormatException>(() => codec.Decode(badCrc, 1024));
        // Cutting off the last 20 bytes leaves the data incomplete, which must also be refused.
        Assert.Throws<FormatException>(() => codec.Decode(png.Take(png.Length - 20).ToArray(), 1024));
        Assert.Throws<FormatException>(() => codec.Decode(png, 4)); // larger than the allowed maximum
    }

    [Fact]
    public void ApiKeysMapToRolesCaseSensitively()
    {
        Assert.True(CursorRoles.TryFromApiKey("hand", out var role));
        Assert.Equal(CursorRole.Hand, role);
        Assert.False(CursorRoles.TryFromApiKey("Hand", out _));
        Assert.False(CursorRoles.TryFromApiKey("pointer", out _));
    }
}

using System;

namespace MelleVel;

/// <summary>
/// Straight-alpha RGBA image in memory, row-major, 4 bytes per pixel (R,G,B,A),
/// origin top-left.
/// </summary>
public sealed class RgbaImage
{
    public RgbaImage(int width, int height, byte[] pixels)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (pixels is null) throw new ArgumentNullException(nameof(pixels));
        // The product is widened to long so that a large width or height fails this length check
        // rather than wrapping around.
        if (pixels.Length != (long)width * height * 4)
            throw new ArgumentException("Pixel buffer length must be width*height*4.", nameof(pixels));

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// <summary>
    /// checked makes an overflowing size throw OverflowException before the main constructor runs
    /// its own checks.
    /// </summary>
    public RgbaImage(int width, int height) : this(width, height, new byte[checked(width * height * 4)])
    {
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Length is exactly <c>Width * Height * 4</c>.
    /// </summary>
    public byte[] Pixels { get; }
}

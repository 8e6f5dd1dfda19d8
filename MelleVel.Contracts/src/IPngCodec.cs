namespace MelleVel;

/// <summary>
/// The maxDimension limit on decoding stops very large images from being loaded.
/// </summary>
public interface IPngCodec
{
    /// <summary>Decodes to <see cref="RgbaImage"/>.</summary>
    RgbaImage Decode(byte[] png, int maxDimension);

    /// <summary>Encodes <paramref name="image"/> as PNG.</summary>
    byte[] Encode(RgbaImage image);
}

namespace MelleVel;

/// <summary>
/// Turns an image and its hotspot into the bytes of a .cur file.
/// </summary>
public interface ICursorFileBuilder
{
    /// <summary>
    /// Encodes <paramref name="master"/> as a <c>.cur</c> container.
    /// </summary>
    byte[] BuildCur(RgbaImage master, GridHotspot hotspot, CursorBuildOptions options);
}

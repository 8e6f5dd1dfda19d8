namespace MelleVel;

/// <summary>One frame of a .cur file.</summary>
public sealed class CurFrameInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int HotspotX { get; set; }
    public int HotspotY { get; set; }
    public bool IsPng { get; set; }
}

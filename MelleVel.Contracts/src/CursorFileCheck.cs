namespace MelleVel;

/// <summary>What the Windows loader made of a written cursor file at one requested size.</summary>
public sealed class CursorFileCheck
{
    public int RequestedSize { get; set; }
    public string? Error { get; set; }
    public bool Loaded { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int HotspotX { get; set; }
    public int HotspotY { get; set; }

    /// <summary>HKCU\Control Panel\Cursors CursorBaseSize in force at the load; 32 when absent.</summary>
    public int CursorBaseSize { get; set; } = 32;
}

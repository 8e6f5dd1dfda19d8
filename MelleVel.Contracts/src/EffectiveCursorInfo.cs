namespace MelleVel;

/// <summary>The cursor the system actually shows for a role.</summary>
public sealed class EffectiveCursorInfo
{
    public bool Available { get; set; }
    public int Width { get; set; }
}

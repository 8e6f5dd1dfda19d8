/*
 * Holds a copied list of at most 32 monitors, each with pixel bounds and a scale clamped to
 * 0.5..4.0, and maps a desktop point to the first listed monitor whose bounds contain it.
 */
namespace MelleVel;

/// <summary>
/// Multi-monitor frame description: physical pixel bounds in virtual-desktop
/// coordinates plus per-monitor scale, topmost-first order.
/// </summary>
public sealed class TrailTopology
{
    private readonly TrailMonitor[] _monitors;

    public TrailTopology(params TrailMonitor[] monitors)
    {
        if (monitors is null || monitors.Length > 32) throw new System.ArgumentException("At most 32 monitors.");
        // Cloning keeps later changes to the caller's array out of the topology.
        _monitors = (TrailMonitor[])monitors.Clone();
    }

    public int Count => _monitors.Length;
    public TrailMonitor this[int index] => _monitors[index];

    /// <summary>Topmost containing monitor, -1 if none.</summary>
    public int At(int x, int y)
    {
        for (int i = 0; i < Count; i++)
        {
            PixelRect b = _monitors[i].Bounds;
            if (x >= b.X && x < b.Right && y >= b.Y && y < b.Bottom) return i;
        }
        return -1;
    }
}

public readonly struct TrailMonitor
{
    public TrailMonitor(PixelRect bounds, double scale = 1.0)
    {
        Bounds = bounds;
        // NaN or infinite scale falls back to 1.0; otherwise it is clamped, so 6.0 becomes 4.0 and
        // 0.2 becomes 0.5.
        Scale = double.IsNaN(scale) || double.IsInfinity(scale) ? 1.0 : System.Math.Max(0.5, System.Math.Min(4.0, scale));
    }

    public PixelRect Bounds { get; }
    public double Scale { get; }
}

namespace MelleVel.Trails;

/// <summary>
/// One frame of an effect on a surface, the same for the helper's window and the preview: update,
/// clear what the last frame drew, render, and report the area that changed.
/// </summary>
public sealed class TrailFrameDriver
{
    private readonly ITrailEffect _effect;
    private readonly TrailSurface _surface;
    private readonly PixelRect[] _regions = new PixelRect[8];
    private PixelRect _drawn;

    public TrailFrameDriver(ITrailEffect effect, TrailSurface surface)
    {
        _effect = effect ?? throw new System.ArgumentNullException(nameof(effect));
        _surface = surface ?? throw new System.ArgumentNullException(nameof(surface));
    }

    /// <summary>Returns the screen rectangle to republish (it may reach past the surface).</summary>
    public PixelRect Step(TrailInput input, double dtSeconds)
    {
        _effect.Update(input, dtSeconds);
        return Draw();
    }

    /// <summary>The same with click, drag and wheel events for effects that take them.</summary>
    public PixelRect Step(TrailInput2 input, double dtSeconds)
    {
        if (_effect is ITrailInputEffect withEvents) withEvents.Update(input, dtSeconds);
        else _effect.Update(input.Pointer, dtSeconds);
        return Draw();
    }

    private PixelRect Draw()
    {
        PixelRect next = _effect.Bounds;
        PixelRect dirty = _drawn.Union(next);
        if (_effect is ITrailEffect2 refined)
        {
            int count = refined.GetDirtyRegions(_regions);
            for (int i = 0; i < count; i++) dirty = dirty.Union(_regions[i]);
        }
        _surface.Clear(_drawn);
        if (!next.IsEmpty) _effect.Render(_surface);
        _drawn = next;
        return dirty;
    }
}

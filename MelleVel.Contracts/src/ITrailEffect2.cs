namespace MelleVel;

/// <summary>
/// Effect refinements: multi-region dirty tracking, a static mode, and a
/// runtime quality scale.
/// </summary>
public interface ITrailEffect2 : ITrailEffect
{
    /// <summary>
    /// Writes up to <paramref name="buffer"/>.Length dirty regions and returns
    /// the count.
    /// </summary>
    int GetDirtyRegions(PixelRect[] buffer);

    /// <summary>The count <see cref="GetDirtyRegions"/> would report.</summary>
    int DirtyRegionCount { get; }

    /// <summary>True once the effect has nothing left to change.</summary>
    bool IsStatic { get; }

    /// <summary>The runtime quality knob.</summary>
    void SetQualityScale(double scale);
    /// <summary>
    /// The scale can be changed while running; work done per frame depends on it.
    /// </summary>
    double QualityScale { get; }
}

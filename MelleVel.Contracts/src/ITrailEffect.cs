namespace MelleVel;

public interface ITrailEffect
{
    /// <summary>
    /// Advances the simulation by <paramref name="dtSeconds"/>.
    /// </summary>
    void Update(TrailInput input, double dtSeconds);

    /// <summary>True once there are no visible particles left.</summary>
    bool IsIdle { get; }

    /// <summary>Union of all live particle extents, in screen pixels.</summary>
    PixelRect Bounds { get; }

    /// <summary>
    /// Draws only the live particles, inside the area that Bounds reports.
    /// </summary>
    void Render(TrailSurface surface);
}

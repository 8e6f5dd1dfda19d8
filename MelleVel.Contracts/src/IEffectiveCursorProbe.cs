namespace MelleVel;

/// <summary>
/// Resolves a role's effective cursor path.
/// </summary>
public interface IEffectiveCursorProbe
{
    /// <summary>
    /// Gives the cursor path the system actually uses for the given role.
    /// </summary>
    EffectiveCursorInfo Probe(CursorRole role);
}

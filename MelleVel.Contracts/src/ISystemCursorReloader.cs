namespace MelleVel;

/// <summary>
/// Asks the system to reload its cursors.
/// </summary>
public interface ISystemCursorReloader
{
    /// <summary>
    /// Call this after writing cursor settings so the change shows at once.
    /// </summary>
    void ReloadSystemCursors();
}

namespace MelleVel;

/// <summary>
/// Per-user data root the application persists everything under.
/// </summary>
public interface IAppPaths
{
    /// <summary>
    /// Every directory below is expected to sit under this root.
    /// </summary>
    string DataRoot { get; }
    string LibraryDir { get; }
    string ActiveDir { get; }
    string StateDir { get; }
}

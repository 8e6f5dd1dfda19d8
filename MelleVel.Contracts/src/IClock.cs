namespace MelleVel;

/// <summary>
/// Abstracted clock.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Read this instead of the system clock so time can be fixed for tests.
    /// </summary>
    System.DateTimeOffset UtcNow { get; }
}

namespace MelleVel;

/// <summary>
/// Checks a cursor file that has already been written, for one size.
/// </summary>
public interface ICursorFileVerifier
{
    /// <summary>Checks the cursor file at <paramref name="path"/>.</summary>
    CursorFileCheck Verify(string path, int size);
}

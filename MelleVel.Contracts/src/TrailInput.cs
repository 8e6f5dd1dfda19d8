/*
 * Immutable per-tick pointer state: time in seconds, cursor position, cursor visibility and
 * left-button state, all stored exactly as given without validation.
 */
namespace MelleVel;

/// <summary>
/// Pure per-tick pointer input snapshot.
/// </summary>
public readonly struct TrailInput
{
    public TrailInput(double timeSeconds, int cursorX, int cursorY, bool cursorVisible, bool leftButtonPressed)
    {
        TimeSeconds = timeSeconds;
        CursorX = cursorX;
        CursorY = cursorY;
        CursorVisible = cursorVisible;
        LeftButtonPressed = leftButtonPressed;
    }

    public double TimeSeconds { get; }
    public int CursorX { get; }
    public int CursorY { get; }
    public bool CursorVisible { get; }
    public bool LeftButtonPressed { get; }
}

namespace MelleVel;

/// <summary>One frame of a .cur file, as <see cref="ICursorFileReader.ReadCur"/> lists them. No code fills or reads a frame, so it has no members.</summary>
public sealed class CurFrameInfo
{
}

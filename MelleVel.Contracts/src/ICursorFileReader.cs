/*
 * Declares the seam that parses .cur file bytes into a list of per-frame information.
 */
namespace MelleVel;

public interface ICursorFileReader
{
    System.Collections.Generic.IReadOnlyList<CurFrameInfo> ReadCur(byte[] data);
}

using System.Collections.Generic;

namespace MelleVel;

public sealed class CursorBuildOptions
{
    /// <summary>Output frame sizes. Default [32..256].</summary>
    public IReadOnlyList<int> FrameSizes { get; set; } = [32, 48, 64, 96, 128, 256];

    /// <summary>Scale applied to the art. Default 1.0.</summary>
    public double ArtScale { get; set; } = 1.0;

    /// <summary>Frame size from which frames are PNG-encoded. Default 257.</summary>
    public int PngFrameMinSize { get; set; } = 256 + 1;
}

using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme;

/// Where a loaded cursor should report its hotspot, in pixels.
public readonly struct PixelPoint : IEquatable<PixelPoint>
{
    public PixelPoint(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int X { get; }
    public int Y { get; }

    public bool Equals(PixelPoint other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is PixelPoint p && Equals(p);

    /// <summary>
    /// unchecked lets the multiply wrap instead of throwing in a checked build context.
    /// </summary>
    public override int GetHashCode() => unchecked(X * 397 ^ Y);

    public override string ToString() => $"({X},{Y})";
}

/// Where a loaded cursor is expected to report, and the frame answering it.
public readonly struct ExpectedLoad
{
    public ExpectedLoad(int frameSize, PixelPoint hotspot, int tolerance)
    {
        FrameSize = frameSize;
        Hotspot = hotspot;
        Tolerance = tolerance;
    }

    public int FrameSize { get; }
    public PixelPoint Hotspot { get; }
    public int Tolerance { get; }

    /// True when the reported hotspot lies within the tolerance of the expected one.
    public bool Matches(int x, int y)
        => Math.Abs(x - Hotspot.X) <= Tolerance && Math.Abs(y - Hotspot.Y) <= Tolerance;
}

/// <summary>
/// Action hotspots are grid values (0..grid-1). Grid value n is placed at the CENTER of
/// cell n of the art canvas, which occupies `artScale` of the frame. The grid must not be
/// divided by the frame size: hotspots are mapped through the cell centers.
/// </summary>
public static class ExpectedCursorHotspot
{
    /// <summary>
    /// Size of the art canvas inside a frame `frameSize` pixels across: the art occupies
    /// this fraction of it.
    /// </summary>
    public static int ArtCanvasSize(int frameSize, double artScale)
    {
        if (frameSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameSize));
        if (double.IsNaN(artScale) || artScale <= 0.0 || artScale > 1.0)
            throw new ArgumentOutOfRangeException(nameof(artScale), "Art scale must be in (0, 1].");
        // Away-from-zero rounding: frame 32 at scale 0.75 gives 24, and 0.5 at frame 33 gives 16.5
        // rounded to 17.
        var art = Math.Round(frameSize * artScale, MidpointRounding.AwayFromZero);
        // Never below one pixel, so ToPixel always gets a positive canvas.
        if (art < 1.0)
            return 1;
        return art > frameSize ? frameSize : (int)art;
    }

    /// <summary>Cell center rule: value n of a grid is at the middle of cell n.</summary>
    public static int ToPixel(int gridValue, int grid, int canvasPixels)
    {
        if (grid <= 0)
            throw new ArgumentOutOfRangeException(nameof(grid));
        if (canvasPixels <= 0)
            throw new ArgumentOutOfRangeException(nameof(canvasPixels));
        // Out-of-range grid values are clamped to the first or last cell rather than rejected.
        long value = Math.Max(0, Math.Min(grid - 1, gridValue));
        // Center of cell n is (n + 0.5) * canvas / grid, kept in integers as
        // (2n+1)*canvas/(2*grid). Grid 16 on a 24 px canvas: value 3 gives 7*24/32 = 5.
        long pixel = ((2 * value + 1) * canvasPixels) / (2L * grid);
        return (int)Math.Max(0L, Math.Min(canvasPixels - 1, pixel));
    }

    /// <summary>Hotspot of a grid hotspot where one frame is `frameSize` pixels wide.</summary>
    public static PixelPoint ForFrame(GridHotspot hotspot, int frameSize, double artScale)
    {
        if (hotspot.Grid <= 0)
            throw new ArgumentException("GridHotspot.Grid must be positive.", nameof(hotspot));
        var canvas = ArtCanvasSize(frameSize, artScale);
        return new PixelPoint(
            ToPixel(hotspot.X, hotspot.Grid, canvas),
            ToPixel(hotspot.Y, hotspot.Grid, canvas));
    }

    /// <summary>
    /// The frame answering a request: nearest to it, with smaller frames counting double,
    /// larger on a tie.
    /// </summary>
    public static int PickFrame(IReadOnlyList<int> frameSizes, int requestedSize)
    {
        if (frameSizes is null || frameSizes.Count == 0)
            throw new ArgumentException("At least one frame size is required.", nameof(frameSizes));
        var best = frameSizes[0];
        var bestDistance = long.MaxValue;
        foreach (var size in frameSizes)
        {
            // Smaller frames cost double per pixel short, so for request 40 among 32 and 48 the 48
            // frame (distance 8) beats 32 (distance 16).
            long distance = size >= requestedSize ? size - requestedSize : 2L * (requestedSize - size);
            // On equal distance the larger frame wins.
            if (distance < bestDistance || (distance == bestDistance && size > best))
            {
                best = size;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>What one cursor load should report at, with the 32 px base size.</summary>
    public static ExpectedLoad ForLoad(
        GridHotspot hotspot,
        CursorBuildOptions options,
        int requestedSize)
        => ForLoad(hotspot, options, requestedSize, 32);

    /// <summary>
    /// What one cursor load should report at: the request is scaled by
    /// `cursorBaseSize / 32`, the frame answering that derived size is picked, and the
    /// hotspot taken at that frame is rescaled to the derived size when the frame differs,
    /// then to the requested size. The one-point tolerance absorbs the rounding of the
    /// frame rescale.
    /// </summary>
    public static ExpectedLoad ForLoad(
        GridHotspot hotspot,
        CursorBuildOptions options,
        int requestedSize,
        int cursorBaseSize)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));
        if (requestedSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(requestedSize));
        // Base size is limited to 32..256, so the derived size is between one and eight times the
        // request.
        if (cursorBaseSize < 32 || cursorBaseSize > 256)
            throw new ArgumentOutOfRangeException(nameof(cursorBaseSize));
        // checked makes an int overflow of a huge request throw instead of wrapping. Request 32 at
        // base 48 derives 48.
        var derived = checked((int)Math.Round(
            requestedSize * (double)cursorBaseSize / 32.0,
            MidpointRounding.AwayFromZero));
        var frame = PickFrame(options.FrameSizes, derived);
        var answered = ForFrame(hotspot, frame, options.ArtScale);
        var scaled = frame == derived
            ? answered
            : new PixelPoint(Rescale(answered.X, frame, derived), Rescale(answered.Y, frame, derived));
        var final = derived == requestedSize
            ? scaled
            : new PixelPoint(Rescale(scaled.X, derived, requestedSize), Rescale(scaled.Y, derived, requestedSize));
        // Tolerance is one pixel only when a rescale from a different frame rounded; an exact
        // frame must match exactly.
        return new ExpectedLoad(frame, final, tolerance: frame != derived ? 1 : 0);
    }

    private static int Rescale(int value, int from, int to)
    {
        // Round-half-up.
        long rescaled = (2L * value * to + from) / (2L * from);
        // Clamped to the last pixel of the target size so rounding never points outside the frame.
        return (int)Math.Max(0L, Math.Min(to - 1, rescaled));
    }
}

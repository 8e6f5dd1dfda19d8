/*
 * Immutable integer rectangle with exclusive Right and Bottom edges; negative sizes clamp to zero,
 * and union, intersection and inflation treat zero-area rectangles as empty.
 */
using System;

namespace MelleVel;

public readonly struct PixelRect : IEquatable<PixelRect>
{
    public PixelRect(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width < 0 ? 0 : width;
        Height = height < 0 ? 0 : height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width == 0 || Height == 0;
    public static PixelRect Empty => default;

    public PixelRect Union(PixelRect other)
    {
        // An empty side contributes nothing, so the union of an empty rect at (100,100) with [0,0
        // 2x2] is just [0,0 2x2], not a box stretched to 100.
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        int x = Math.Min(X, other.X), y = Math.Min(Y, other.Y);
        return new PixelRect(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    public PixelRect Intersect(PixelRect other)
    {
        int x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        int r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        // Rectangles that only touch give r == x, so [0,0 2x2] and [2,0 2x2] intersect to Empty.
        return r > x && b > y ? new PixelRect(x, y, r - x, b - y) : Empty;
    }

    /// <summary>
    /// Empty stays unchanged; a negative amount shrinks, and a size driven below zero is clamped to
    /// zero by the constructor.
    /// </summary>
    public PixelRect Inflate(int by) => IsEmpty ? this : new PixelRect(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    public bool Equals(PixelRect o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
    public override bool Equals(object? obj) => obj is PixelRect r && Equals(r);
    public override int GetHashCode() => ((X * 397 ^ Y) * 397 ^ Width) * 397 ^ Height;
    public override string ToString() => $"[{X},{Y} {Width}x{Height}]";
}

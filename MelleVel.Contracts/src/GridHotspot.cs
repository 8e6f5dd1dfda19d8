/*
 * Immutable hotspot tied to the grid size it was measured on; equality and hashing use all three
 * values, so (4,4)/32 and (8,8)/64 stay distinct.
 */
using System;

namespace MelleVel;

/// <summary>
/// Hotspot on a grid. Equality by (X,Y,Grid); mixed-grid entries stay distinct.
/// </summary>
public readonly struct GridHotspot : IEquatable<GridHotspot>
{
    public GridHotspot(int x, int y, int grid)
    {
        // Only a positive grid is accepted; zero or less throws before any field is set.
        if (grid <= 0) throw new ArgumentOutOfRangeException(nameof(grid));
        X = x;
        Y = y;
        Grid = grid;
    }

    public int X { get; }
    public int Y { get; }
    public int Grid { get; }

    public bool Equals(GridHotspot other) => X == other.X && Y == other.Y && Grid == other.Grid;
    public override bool Equals(object? obj) => obj is GridHotspot h && Equals(h);
    /// <summary>
    /// Multiplication binds tighter than XOR, so this is (X*397) ^ (Y*31) ^ Grid.
    /// </summary>
    public override int GetHashCode() => X * 397 ^ Y * 31 ^ Grid;
    public override string ToString() => $"({X},{Y})/{Grid}";
}

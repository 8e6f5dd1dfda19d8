/*
 * Pointer and wheel events as single-bit flags, so several can be combined in one value.
 */
using System;

namespace MelleVel;

[Flags]
public enum TrailInputEvents
{
    None = 0,
    LeftRelease = 1 << 0,
    RightRelease = 1 << 1,
    DoubleLeft = 1 << 2,
    DragStart = 1 << 3,
    DragMove = 1 << 4,
    DragEnd = 1 << 5,
    Wheel = 1 << 6,
}

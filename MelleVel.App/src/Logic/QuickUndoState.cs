using System;

namespace MelleVel.App.Logic;

/// <summary>Where a quick-undo offer is: counting down, past its window, used, or closed.</summary>
public enum QuickUndoState
{
    Offered,
    Lingering,
    Used,
    Closed,
}

/// <summary>What holds a quick-undo countdown still; the reasons combine.</summary>
[Flags]
public enum UndoPause
{
    None = 0,
    Hover = 1,
    Focus = 2,
    Assistive = 4,
}

/// <summary>The toasts the card session shows.</summary>
public enum ToastKind
{
    Restored,
    TrailOff,
    Applied,
    Removed,
    Added,
    AddFailed,
    ApplyFailed,
}

/// <summary>What holds a toast on screen; the reasons combine.</summary>
[Flags]
public enum ToastPause
{
    None = 0,
    Hover = 1,
    Focus = 2,
}

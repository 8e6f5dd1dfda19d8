namespace MelleVel.App.Controls.Kids;

/// <summary>The arming button's look: filling, armed and ready, or armed but unavailable.</summary>
internal enum ArmingState
{
    Arming,
    Ready,
    Unavailable,
}

/// <summary>What a backdrop draws.</summary>
internal enum BackdropVariant
{
    Window,
    WindowCalm,
    Card,
    Tile,
}

/// <summary>The mascot's picture; each has its PNG under Assets/Kids/Mascot.</summary>
internal enum MascotPose
{
    HappyIdle,
    WavingHello,
    Pointing,
    ThinkingLoading,
    Cheering,
    OopsError,
    SleepingOffline,
}

/// <summary>The mascot's idle loop: none, the thinking bob, or a slow breathe.</summary>
internal enum MascotMotion
{
    None,
    Thinking,
    Breathe,
}

/// <summary>A pose forced on a control for a preview; None (also Normal) forces nothing.</summary>
internal enum KidsPreviewState
{
    None = 0,
    Normal = None,
    Hover,
    Pressed,
}

/// <summary>Which way a page transition slides.</summary>
internal enum PageDirection
{
    Forward,
    Back,
}

namespace MelleVel.App.Presentation;

/// <summary>The problem a problem card tells of.</summary>
internal enum ProblemKind
{
    NewerVersion,
    Offline,
    Error,
    ErrorAfterChange,
}

/// <summary>The button a message window was closed with; None when it went away without one.</summary>
internal enum MessageChoice
{
    None,
    Primary,
    Secondary,
}

/// <summary>A card page shown for a screenshot.</summary>
internal enum CardPreviewKind
{
    Pair,
    Arming,
    Loading,
    Done,
    NewerVersion,
    Offline,
    Error,
    ErrorAfterChange,
    Trail,
    TrailBlocked,
}

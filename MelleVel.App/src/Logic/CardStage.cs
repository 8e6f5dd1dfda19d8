namespace MelleVel.App.Logic;

/// <summary>Where the guide card is; Closed is the default, when no card is open.</summary>
public enum CardStage
{
    Closed,
    Starting,
    Loading,
    Confirm,
    TrailConfirm,
    TrailBlocked,
    Applying,
    Done,
    Undoing,
    Offline,
    Error,
    NewerVersion,
}

/// <summary>What became of a request to open the card.</summary>
public enum CardOpenResult
{
    Shown,
    Replaced,
    Deferred,
}

/// <summary>How a message is dressed; the names match the theme's Brush.Tone.* keys.</summary>
public enum Tone
{
    Neutral,
    Success,
    Info,
    Warning,
    Error,
}

/// <summary>The one thing a banner or status card offers to do.</summary>
public enum BannerAction
{
    None,
    ApplyAgain,
    RestorePrevious,
    DownloadUpdate,
}

/// <summary>Which home status card shows; None hides it.</summary>
public enum StatusCardKind
{
    None,
    Elevated,
    Replaced,
    FilesMissing,
    Interrupted,
}

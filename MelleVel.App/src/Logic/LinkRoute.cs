using System;

namespace MelleVel.App.Logic;

/// <summary>What the card session does with an incoming link.</summary>
public enum LinkRoute
{
    Ignore,
    ShowHome,
    Restore,
    TrailOff,
    SavePair,
    ApplyPair,
    ConfirmTrail,
    NewerVersion,
}

/// <summary>How a link handed to the UI thread was taken.</summary>
public enum HandoffResult
{
    Accepted,
    Declined,
    TimedOut,
}

/// <summary>Work posted to another thread, which can be cancelled until it starts.</summary>
public interface IPostedWork
{
    /// <summary>Runs <paramref name="continuation"/> once the work completed, faulted or was aborted.</summary>
    void WhenSettled(Action continuation);

    /// <summary>True only while the work was still queued and is now cancelled.</summary>
    bool TryCancel();
}

namespace MelleVel.App.Logic;

/// <summary>Whether trails can be used here at all.</summary>
public enum TrailAvailability
{
    Available,
    NotAllowed,
    NotInThisVersion,
}

/// <summary>Which home trail card shows.</summary>
public enum TrailCardKind
{
    Off,
    On,
    Paused,
    NotAllowed,
    NotAvailable,
}

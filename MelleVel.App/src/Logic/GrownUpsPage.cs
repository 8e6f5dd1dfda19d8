namespace MelleVel.App.Logic;

/// <summary>A page of the grown-ups area.</summary>
public enum GrownUpsPage
{
    Library,
    Item,
    Preferences,
    Trails,
    ResetWarning,
    Privacy,
    About,
    Limits,
    Language,
}

/// <summary>A sidebar section of the grown-ups area, in sidebar order (IsForward compares them).</summary>
public enum GrownUpsSection
{
    Library,
    Preferences,
    Privacy,
    About,
    Language,
}

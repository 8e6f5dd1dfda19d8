namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Why a running trail was paused.
    /// </summary>
    public enum TrailPauseReason
    {
        None = 0,
        Fullscreen,
        Presentation,
        CursorHidden,
        SessionLocked,
        RemoteSession,
        DisplayOff,
        BatterySaver,
        AnimationsOff,
        HighContrast,
        User,
        /// <summary>
        /// Unknown is fixed at 99, leaving room to add reasons before it without renumbering.
        /// </summary>
        Unknown = 99
    }
}

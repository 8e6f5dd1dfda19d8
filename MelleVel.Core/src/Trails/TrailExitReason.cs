namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Why the most recent trail ended.
    /// </summary>
    public enum TrailExitReason
    {
        None = 0,
        TurnedOff,
        StopRequested,
        Policy,
        AnimationsOff,
        PresetInvalid,
        EffectUnsupported,
        Error,
        /// <summary>
        /// Unknown stays at 99 so new reasons can be added without shifting it.
        /// </summary>
        Unknown = 99
    }
}

using System;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// All-applicable refusal bits for a trail action: with several reasons
    /// at once every applicable bit is set.
    /// </summary>
    [Flags]
    public enum TrailRefusals
    {
        /// <summary>
        /// Each refusal is its own bit, so reasons combine with '|' and are tested with HasFlag;
        /// new members must use unused powers of two.
        /// </summary>
        None = 0,
        TrailsDisabledByPolicy = 1 << 0,
        LinkApplyDisabledByPolicy = 1 << 1,
        EffectNotSupported = 1 << 2,
        FlashingInKidsMode = 1 << 3,
        WindowsAnimationsOff = 1 << 4
    }
}

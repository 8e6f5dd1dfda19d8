using System;
using System.Collections.Generic;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Everything the refusal evaluation needs that a trail preset does not carry:
    /// the managed policies, kids mode, the Windows animation setting and the supported effects.
    /// </summary>
    public sealed class TrailEnvironment
    {
        /// <summary>
        /// The managed policies in force. Defaults to
        /// <see cref="ManagedPolicies.NotConfigured"/> (everything allowed).
        /// </summary>
        public ManagedPolicies Policies { get; set; } = ManagedPolicies.NotConfigured;

        /// <summary>Refuses flashing presets.</summary>
        public bool KidsMode { get; set; }

        /// <summary>Whether Windows animations are turned on.</summary>
        public bool WindowsAnimationsEnabled { get; set; } = true;

        /// <summary>The user's opt-out of the Windows animation check.</summary>
        public bool IgnoreWindowsAnimationsSetting { get; set; }

        /// <summary>
        /// Effect names this build supports; <see langword="null"/> disables the check.
        /// </summary>
        public IReadOnlyCollection<string>? SupportedEffects { get; set; }
    }

    /// <summary>
    /// The outcome of the policy evaluation as data — at most one cause is shown
    /// (<see cref="PrimaryRefusal"/>) even when several refusals apply at once.
    /// </summary>
    public readonly struct TrailDecision
    {
        public TrailDecision(TrailRefusals refusals, bool showFlashingNotice)
        {
            Refusals = refusals;
            ShowFlashingNotice = showFlashingNotice;
        }

        /// <summary>All causes that apply at once.</summary>
        public TrailRefusals Refusals { get; }

        /// <summary>
        /// A decision is allowed only when no refusal bit is set.
        /// </summary>
        public bool IsAllowed => Refusals == TrailRefusals.None;

        /// <summary>
        /// <see cref="TrailRefusals.None"/> together with <see cref="TrailPreset.Flashing"/> —
        /// an allowed trail that still gets a notice.
        /// </summary>
        public bool ShowFlashingNotice { get; }

        /// <summary>The first applicable cause in priority order.</summary>
        public TrailRefusals PrimaryRefusal
        {
            get
            {
                // The order in Priority decides which cause is shown; policy refusals outrank the
                // user's own settings.
                foreach (TrailRefusals candidate in Priority)
                {
                    if ((Refusals & candidate) != 0)
                    {
                        return candidate;
                    }
                }
                // None is returned only when no refusal applies.
                return TrailRefusals.None;
            }
        }

        private static readonly TrailRefusals[] Priority =
        [
            TrailRefusals.TrailsDisabledByPolicy,
            TrailRefusals.LinkApplyDisabledByPolicy,
            TrailRefusals.EffectNotSupported,
            TrailRefusals.FlashingInKidsMode,
            TrailRefusals.WindowsAnimationsOff,
        ];
    }

    /// <summary>
    /// The refusal evaluation for starting a trail. Deterministic and side-effect-free.
    /// </summary>
    public static class TrailPolicy
    {
        public static TrailDecision Evaluate(TrailStartOrigin origin, TrailPreset preset, TrailEnvironment environment)
        {
            if (preset is null) { throw new ArgumentNullException(nameof(preset)); }
            if (environment is null) { throw new ArgumentNullException(nameof(environment)); }
            // An undefined origin value is rejected so that an unknown origin cannot slip past the
            // apply-link check.
            if (!Enum.IsDefined(typeof(TrailStartOrigin), origin))
            {
                throw new ArgumentOutOfRangeException(nameof(origin));
            }

            // A null Policies value counts as not configured, which allows everything.
            ManagedPolicies policies = environment.Policies ?? ManagedPolicies.NotConfigured;
            TrailRefusals refusals = TrailRefusals.None;

            // Every check runs, with no early return, so Refusals holds all applicable causes and
            // not only the first.
            if (!policies.AreTrailsAllowed)
            {
                refusals |= TrailRefusals.TrailsDisabledByPolicy;
            }
            // Only a start from an apply link is subject to the apply-link policy.
            if (origin == TrailStartOrigin.Link && !policies.AreApplyLinksAllowed)
            {
                refusals |= TrailRefusals.LinkApplyDisabledByPolicy;
            }
            // A null list skips the effect check; an empty list refuses every effect.
            if (environment.SupportedEffects is not null && !Contains(environment.SupportedEffects, preset.Effect))
            {
                refusals |= TrailRefusals.EffectNotSupported;
            }
            if (preset.Flashing && environment.KidsMode)
            {
                refusals |= TrailRefusals.FlashingInKidsMode;
            }
            // The user's opt-out suppresses only this refusal, not the others.
            if (!environment.WindowsAnimationsEnabled && !environment.IgnoreWindowsAnimationsSetting)
            {
                refusals |= TrailRefusals.WindowsAnimationsOff;
            }

            // The flashing notice is shown only when the trail is allowed to start.
            bool showFlashingNotice = refusals == TrailRefusals.None && preset.Flashing;
            return new TrailDecision(refusals, showFlashingNotice);
        }

        // Effect names are compared exactly — "aim_beam" must not match "aim_beamline".
        private static bool Contains(IReadOnlyCollection<string> effects, string effect)
        {
            foreach (string candidate in effects)
            {
                if (string.Equals(candidate, effect, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

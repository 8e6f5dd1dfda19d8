using System;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Reduced-motion decision as a pure function of three inputs:
    /// OR of clientAreaAnimation == false, HighContrast and a forced reduction.
    /// Instances are immutable; the two shared instances are <see cref="Full"/> and <see cref="Reduced"/>.
    /// </summary>
    public sealed class MotionPolicy
    {
        /// <summary>
        /// Private, so instances come only from From or the two shared properties; Reduced stores
        /// animations off, which alone makes ReduceMotion true.
        /// </summary>
        MotionPolicy(bool animationsEnabled, bool highContrast, bool forcedReduced)
        {
            WindowsAnimationsEnabled = animationsEnabled;
            HighContrast = highContrast;
            ForcedReduced = forcedReduced;
        }

        public static MotionPolicy Full { get; } = new MotionPolicy(true, false, false);
        public static MotionPolicy Reduced { get; } = new MotionPolicy(false, false, false);

        public bool WindowsAnimationsEnabled { get; }
        public bool HighContrast { get; }
        public bool ForcedReduced { get; }

        public bool ReduceMotion { get { return !WindowsAnimationsEnabled || HighContrast || ForcedReduced; } }
        // Effect matrix derived queries.
        public bool AllowsTransforms { get { return !ReduceMotion; } }
        public bool AllowsConfetti { get { return !ReduceMotion; } }
        public bool AllowsLoops { get { return !ReduceMotion; } }
        public bool AllowsMovingRing { get { return !ReduceMotion; } }
        // The hold-to-save delay is the same with or without reduced motion.
        public TimeSpan ArmingDelay { get { return TimeSpan.FromMilliseconds(MotionSpec.ArmingMs); } }
        public bool AnimatesArmingFill { get { return !ReduceMotion; } }

        public static MotionPolicy From(bool clientAreaAnimation, bool highContrast, bool forceReduced = false)
        {
            // Only the all-clear combination returns the shared Full instance; each reduced
            // combination gets a new instance so ToString can report which inputs caused it, and
            // From never hands back Reduced.
            if (clientAreaAnimation && !highContrast && !forceReduced) return Full;
            return new MotionPolicy(clientAreaAnimation, highContrast, forceReduced);
        }

        /// <summary>
        /// Example: ButtonPress takes 260 ms (PressTotalMs) with full motion and 80 ms under
        /// reduction; an unlisted enum value throws ArgumentOutOfRangeException on either path.
        /// </summary>
        public int DurationMs(MotionInteraction interaction)
        {
            if (!ReduceMotion) return FullDurationMs(interaction);
            switch (interaction)
            {
                case MotionInteraction.ButtonHover: return 100;
                case MotionInteraction.ButtonPress: return 80;
                case MotionInteraction.CardEnter: return 120;
                case MotionInteraction.TileHover: return 100;
                // Arming and UndoRing return the same values as FullDurationMs, so the 800 ms hold
                // and the 10000 ms undo window do not shrink under reduction.
                case MotionInteraction.Arming: return MotionSpec.ArmingMs;
                case MotionInteraction.Success: return 120;
                case MotionInteraction.ToastEnter: return 120;
                case MotionInteraction.ToastExit: return 100;
                case MotionInteraction.UndoRing: return MotionSpec.UndoRingMs;
                case MotionInteraction.Toggle: return 100;
                case MotionInteraction.Thinking: return 0; // static pose, never animates
                case MotionInteraction.PageTransition: return 120;
                // TrailDemo gets 0 as well, so neither cycling visual has any duration under
                // reduction.
                case MotionInteraction.TrailDemo: return 0;
                case MotionInteraction.Error: return 120;
                default: throw new ArgumentOutOfRangeException(nameof(interaction));
            }
        }

        /// <summary>Art swap crossfade under reduced motion.</summary>
        public int ReadyCrossFadeMs { get { return 100; } }

        /// <summary>
        /// Public and static, so the unreduced durations can be read without a policy instance;
        /// each entry maps to one MotionSpec constant.
        /// </summary>
        public static int FullDurationMs(MotionInteraction interaction)
        {
            switch (interaction)
            {
                case MotionInteraction.ButtonHover: return MotionSpec.HoverLiftMs;
                case MotionInteraction.ButtonPress: return MotionSpec.PressTotalMs;
                case MotionInteraction.CardEnter: return MotionSpec.CardEnterMs;
                case MotionInteraction.TileHover: return MotionSpec.TileWiggleMs;
                case MotionInteraction.Arming: return MotionSpec.ArmingMs;
                case MotionInteraction.Success: return MotionSpec.SuccessMs;
                case MotionInteraction.ToastEnter: return MotionSpec.ToastEnterMs;
                case MotionInteraction.ToastExit: return MotionSpec.ToastExitMs;
                case MotionInteraction.UndoRing: return MotionSpec.UndoRingMs;
                case MotionInteraction.Toggle: return MotionSpec.ToggleMs;
                case MotionInteraction.Thinking: return MotionSpec.ThinkingCycleMs;
                case MotionInteraction.PageTransition: return MotionSpec.PageMs;
                case MotionInteraction.TrailDemo: return MotionSpec.TrailDemoMs;
                case MotionInteraction.Error: return MotionSpec.ErrorMs;
                default: throw new ArgumentOutOfRangeException(nameof(interaction));
            }
        }

        /// <summary>
        /// Example: From(true, true) prints "reduced (animations on, high contrast on)", and a
        /// forced reduction appends ", forced".
        /// </summary>
        public override string ToString()
        {
            if (!ReduceMotion) return "full";
            return "reduced (animations " + (WindowsAnimationsEnabled ? "on" : "off") +
                   ", high contrast " + (HighContrast ? "on" : "off") + (ForcedReduced ? ", forced" : "") + ")";
        }
    }
}

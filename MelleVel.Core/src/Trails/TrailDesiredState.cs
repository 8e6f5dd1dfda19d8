using System;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Whether a trail is on, which one, and until when it stays off.
    /// </summary>
    public sealed class TrailDesiredState : IEquatable<TrailDesiredState>
    {
        /// <summary>The resting state: not on, no preset, no pause.</summary>
        public static TrailDesiredState Off { get; } = new TrailDesiredState(
            false, null, null, null, 0);

        public TrailDesiredState(
            bool enabled,
            long? presetId,
            DateTimeOffset? pausedUntil,
            DateTimeOffset? updatedAt = null,
            long revision = 0)
        {
            // A preset id is checked even when the trail is off, because TurnOff keeps the
            // previous preset.
            if (presetId.HasValue && !IsValidPresetId(presetId.Value))
            {
                throw new ArgumentOutOfRangeException(nameof(presetId));
            }

            // Enabled without a preset is rejected, so ShouldRunAt's PresetId check only matters
            // for a state that is off.
            if (enabled && !presetId.HasValue)
            {
                throw new ArgumentException("An enabled trail needs a preset.", nameof(presetId));
            }

            if (revision < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(revision));
            }

            Enabled = enabled;
            PresetId = presetId;
            // Both timestamps are normalised to UTC here, so equal instants given with different
            // offsets compare equal in HasSameIntent and Equals.
            PausedUntil = pausedUntil?.ToUniversalTime();
            UpdatedAt = updatedAt?.ToUniversalTime();
            Revision = revision;
        }

        public bool Enabled { get; }

        /// <summary>The preset the trail animates while it is on.</summary>
        public long? PresetId { get; }

        /// <summary>Stand down until this moment; null when not paused.</summary>
        public DateTimeOffset? PausedUntil { get; }

        /// <summary>When this state was last saved.</summary>
        public DateTimeOffset? UpdatedAt { get; }

        /// <summary>How many times this state has been saved.</summary>
        public long Revision { get; }

        /// <summary>Is the animation held off by a pause at the given moment?</summary>
        public bool IsPausedAt(DateTimeOffset now) =>
            PausedUntil.HasValue && PausedUntil.Value > now;

        /// <summary>
        /// Should the cursor be animated right now? Needs the switch on, a
        /// preset chosen, and not a live pause.
        /// </summary>
        public bool ShouldRunAt(DateTimeOffset now) =>
            Enabled && PresetId.HasValue && !IsPausedAt(now);

        /// <summary>On with this preset, a pause cleared.</summary>
        public TrailDesiredState TurnOn(long presetId) =>
            new TrailDesiredState(true, presetId, null, UpdatedAt, Revision);

        /// <summary>Off, and a pause is pointless once there is nothing to pause.</summary>
        public TrailDesiredState TurnOff() =>
            new TrailDesiredState(false, PresetId, null, UpdatedAt, Revision);

        /// <summary>Hold standing-down until then. Stays off when already off.</summary>
        public TrailDesiredState PauseUntil(DateTimeOffset until) =>
            Enabled
                ? new TrailDesiredState(true, PresetId, until, UpdatedAt, Revision)
                : this;

        /// <summary>Clear the pause and carry on.</summary>
        public TrailDesiredState Resume() =>
            new TrailDesiredState(Enabled, PresetId, null, UpdatedAt, Revision);

        /// <summary>Whether only a stored timestamp or revision differs.</summary>
        public bool HasSameIntent(TrailDesiredState other) =>
            other != null
            && Enabled == other.Enabled
            && PresetId == other.PresetId
            && PausedUntil == other.PausedUntil;

        /// <summary>
        /// Keeps the intent and replaces only the save stamp; TurnOn, TurnOff, PauseUntil and
        /// Resume all carry the old stamp forward unchanged.
        /// </summary>
        internal TrailDesiredState Stamped(long revision, DateTimeOffset updatedAt) =>
            new TrailDesiredState(Enabled, PresetId, PausedUntil, updatedAt, revision);

        /// <summary>
        /// A preset is a 1-to-10-digit positive whole number.
        /// </summary>
        internal static bool IsValidPresetId(long id) =>
            id >= 1 && id <= Api.ApiLimits.MaxId;

        /// <summary>
        /// HasSameIntent returns false for null, so Equals(null) is false before other is
        /// dereferenced.
        /// </summary>
        public bool Equals(TrailDesiredState other) =>
            HasSameIntent(other) &&
            UpdatedAt == other.UpdatedAt &&
            Revision == other.Revision;

        public override bool Equals(object obj) => Equals(obj as TrailDesiredState);

        /// <summary>
        /// Hashes Enabled, PresetId, PausedUntil and Revision but not UpdatedAt; objects that are
        /// equal still always get equal hashes.
        /// </summary>
        public override int GetHashCode() =>
            (Enabled ? 1 : 0) * 397
            ^ PresetId.GetHashCode()
            ^ PausedUntil.GetHashCode() * 17
            ^ Revision.GetHashCode();

        /// <summary>
        /// For example, "on preset 42 rev 3", with any pause written in round-trip "O" format.
        /// </summary>
        public override string ToString() =>
            (Enabled ? "on" : "off")
            + (PresetId.HasValue ? " preset " + PresetId.Value : "")
            + (PausedUntil.HasValue ? " paused until " + PausedUntil.Value.ToString("O") : "")
            + " rev " + Revision;
    }
}

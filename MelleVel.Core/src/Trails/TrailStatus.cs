using System;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// What the trail worker reported. Advisory only: liveness is resolved
    /// through the pid and start instant, never through <see cref="UpdatedAt"/>.
    /// </summary>
    public sealed class TrailStatus
    {
        /// <summary>Tolerance for a recorded start instant vs the OS's report:
        /// well above serialization rounding and well below any pid-reuse window.</summary>
        public static readonly TimeSpan DefaultStartTimeTolerance = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Both instants are kept in UTC, so comparisons and serialized values do not depend on the
        /// local offset.
        /// </summary>
        private TrailStatus(bool running, TrailPauseReason pausedReason, long? presetId,
            int pid, DateTimeOffset? startedAt, DateTimeOffset? updatedAt, TrailExitReason exitReason)
        {
            IsRunning = running;
            PausedReason = pausedReason;
            PresetId = presetId;
            Pid = pid;
            // The start instant is what tells the recorded process apart from a later process
            // given the same pid.
            StartedAt = startedAt?.ToUniversalTime();
            UpdatedAt = updatedAt?.ToUniversalTime();
            ExitReason = exitReason;
        }

        public bool IsRunning { get; }
        public TrailPauseReason PausedReason { get; }
        public long? PresetId { get; }
        public int Pid { get; }
        public DateTimeOffset? StartedAt { get; }

        /// <summary>The worker's latest heartbeat. Diagnostic only.</summary>
        public DateTimeOffset? UpdatedAt { get; }
        public TrailExitReason ExitReason { get; }
        /// <summary>
        /// A stopped trail is never paused, whatever PausedReason holds.
        /// </summary>
        public bool IsPaused { get { return IsRunning && PausedReason != TrailPauseReason.None; } }

        public static TrailStatus NotRunning { get; } = new TrailStatus(false, TrailPauseReason.None, null, 0, null, null, TrailExitReason.None);

        public static TrailStatus Running(int pid, DateTimeOffset startedAt, long? presetId, TrailPauseReason pausedReason = TrailPauseReason.None)
        {
            // Pid 0 is how a stopped status is stored, so a running status needs a positive pid.
            if (pid <= 0) throw new ArgumentOutOfRangeException(nameof(pid));
            if (presetId.HasValue && !TrailDesiredState.IsValidPresetId(presetId.Value))
                throw new ArgumentOutOfRangeException(nameof(presetId));
            // Enum.IsDefined rejects cast integers outside the enum; Unknown is rejected because
            // it is only for values read from disk.
            if (!Enum.IsDefined(typeof(TrailPauseReason), pausedReason) || pausedReason == TrailPauseReason.Unknown)
                throw new ArgumentOutOfRangeException(nameof(pausedReason));
            return new TrailStatus(true, pausedReason, presetId, pid, startedAt, null, TrailExitReason.None);
        }

        public static TrailStatus Exited(TrailExitReason reason, long? presetId = null)
        {
            if (!Enum.IsDefined(typeof(TrailExitReason), reason) || reason == TrailExitReason.Unknown)
                throw new ArgumentOutOfRangeException(nameof(reason));
            if (presetId.HasValue && !TrailDesiredState.IsValidPresetId(presetId.Value))
                throw new ArgumentOutOfRangeException(nameof(presetId));
            return new TrailStatus(false, TrailPauseReason.None, presetId, 0, null, null, reason);
        }

        /// <summary>File-internal constructor the serializer uses after validating everything itself.</summary>
        internal static TrailStatus FromFile(bool running, TrailPauseReason pausedReason, long? presetId,
            int pid, DateTimeOffset? startedAt, DateTimeOffset? updatedAt, TrailExitReason exitReason)
        {
            // Keeps the running/exited shape consistent: fields for the other state are reset to
            // None, 0 or null whatever the file held.
            return new TrailStatus(running, running ? pausedReason : TrailPauseReason.None, presetId,
                running ? pid : 0, running ? startedAt : null, updatedAt,
                running ? TrailExitReason.None : exitReason);
        }

        internal TrailStatus WithUpdatedAt(DateTimeOffset updatedAt)
        {
            return new TrailStatus(IsRunning, PausedReason, PresetId, Pid, StartedAt, updatedAt, ExitReason);
        }

        /// <summary>
        /// Whether the recorded pid is still the same process. Compares the OS's
        /// reported start time against the recorded one - a pid can be reused, so
        /// the pid alone is not enough.
        /// </summary>
        public bool IsAlive(Func<int, DateTimeOffset?> processStartTime, TimeSpan? tolerance = null)
        {
            if (processStartTime == null) throw new ArgumentNullException(nameof(processStartTime));
            // A stopped status, or one missing its pid or start instant, can never be proven
            // alive.
            if (!IsRunning || Pid <= 0 || !StartedAt.HasValue) return false;
            DateTimeOffset? reported = processStartTime(Pid);
            // A null report means the process cannot be found or queried, which counts as gone.
            if (!reported.HasValue) return false;
            TimeSpan allowed = tolerance ?? DefaultStartTimeTolerance;
            // The comparison is symmetric; with the 2 s default, a start reported 1.5 s before or
            // after the recorded one still matches.
            return (reported.Value - StartedAt.Value).Duration() <= allowed;
        }

        public override string ToString()
        {
            if (!IsRunning) return "not running" + (ExitReason == TrailExitReason.None ? "" : " (" + ExitReason + ")");
            return "running pid " + Pid + (IsPaused ? " paused (" + PausedReason + ")" : "") + (PresetId.HasValue ? " preset " + PresetId.Value : "");
        }
    }
}

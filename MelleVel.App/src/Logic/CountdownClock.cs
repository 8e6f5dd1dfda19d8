using System;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// The click countdown, worked out from when it starts rather than from counting ticks. A
    /// timer that counts how many times it has run drifts with every skipped tick, and then the
    /// number shown would not match when the countdown ends. Here the elapsed time is measured,
    /// so the end matches exactly what the user sees.
    ///
    /// Everything is in elapsed time rather than wall clock time, so it can be tested without
    /// sleeping and without a stopwatch racing the test.
    /// </summary>
    public sealed class CountdownClock
    {
        private TimeSpan _startedAt;
        private TimeSpan _pausedAt;
        private TimeSpan _pausedTotal;
        private int _pauseCount;

        public CountdownClock(TimeSpan total)
        {
            if (total <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(total));
            }

            Total = total;
        }

        public TimeSpan Total { get; }
        public bool IsStarted { get; private set; }
        public bool IsPaused { get { return _pauseCount > 0; } }

        public void Start(TimeSpan now)
        {
            IsStarted = true;
            _startedAt = now;
            // Pause time from before the restart is discarded along with the old start.
            _pausedTotal = TimeSpan.Zero;

            // Pause nesting deliberately survives a restart instead of being reset with the
            // timing. But a pause that began before the start must count from the start, or the
            // next Resume adds time from before it and the countdown finishes early.
            if (_pauseCount > 0)
            {
                _pausedAt = now;
            }
        }

        public void Pause(TimeSpan now)
        {
            // Pauses nest; only the outermost Pause records the time, and only the matching last
            // Resume adds it to the total.
            if (_pauseCount++ == 0)
            {
                _pausedAt = now;
            }
        }

        public void Resume(TimeSpan now)
        {
            // An unmatched Resume is ignored, so the count never goes negative.
            if (_pauseCount == 0)
            {
                return;
            }

            // Before Start, a pause counts only for nesting; Start moves its beginning forward
            // anyway.
            if (--_pauseCount == 0 && IsStarted)
            {
                _pausedTotal += Clamp(now - _pausedAt);
            }
        }

        /// <summary>How much of the countdown the clock has had running for.</summary>
        public TimeSpan Elapsed(TimeSpan now)
        {
            if (!IsStarted)
            {
                return TimeSpan.Zero;
            }

            // While paused, time stops at the moment the pause began.
            TimeSpan reference = IsPaused ? _pausedAt : now;
            TimeSpan elapsed = Clamp(reference - _startedAt - _pausedTotal);
            // Elapsed is capped at Total, so Remaining and Fraction never go below zero.
            return elapsed > Total ? Total : elapsed;
        }

        public TimeSpan Remaining(TimeSpan now)
        {
            return Total - Elapsed(now);
        }

        /// <summary>How full the ring should be, from 1 (all still to go) to 0 (just fired).</summary>
        public double Fraction(TimeSpan now)
        {
            return Remaining(now).Ticks / (double)Total.Ticks;
        }

        /// <summary>
        /// The whole number of seconds still to go, rounded up so that "1" means "fires within a
        /// second" and not "has already started to fire".
        /// </summary>
        public int SecondsShown(TimeSpan now)
        {
            long ticks = Remaining(now).Ticks;
            if (ticks <= 0)
            {
                return 0;
            }

            const long second = TimeSpan.TicksPerSecond;
            // Ceiling division: 1.2 s left shows 2, and 0.0001 s left shows 1.
            return (int)((ticks + second - 1) / second);
        }

        public bool IsFinished(TimeSpan now)
        {
            return IsStarted && Remaining(now) <= TimeSpan.Zero;
        }

        private static TimeSpan Clamp(TimeSpan value)
        {
            return value < TimeSpan.Zero ? TimeSpan.Zero : value;
        }
    }
}

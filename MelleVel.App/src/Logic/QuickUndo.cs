using System;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// The 10-second quick-undo offer as a countdown over an injected clock. The countdown is
    /// paused, not reset, while the cursor is over the ring, the ring has keyboard focus, or an
    /// assistive mode asks to pause it. After the window it merely lingers: <see cref="TryUse"/>
    /// stays available until the offer is closed.
    /// </summary>
    public sealed class QuickUndo
    {
        /// <summary>
        /// 10 000 ms, the same as MotionSpec.UndoRingMs.
        /// </summary>
        public static TimeSpan DefaultWindow { get { return TimeSpan.FromMilliseconds(MotionSpec.UndoRingMs); } }

        private readonly CountdownClock _clock;
        private UndoPause _paused;
        private bool _used;
        private bool _closed;

        public QuickUndo(TimeSpan window)
        {
            _clock = new CountdownClock(window);
        }

        public TimeSpan Window { get { return _clock.Total; } }
        public bool IsStarted { get { return _clock.IsStarted; } }
        public UndoPause PausedBy { get { return _paused; } }

        public void Start(TimeSpan now)
        {
            _clock.Start(now);
        }

        /// <summary>
        /// reason may combine several flags; each flag that actually changes calls Pause or Resume
        /// once.
        /// </summary>
        public void SetPaused(UndoPause reason, bool paused, TimeSpan now)
        {
            // None holds no flags, so there is nothing to do.
            if (reason == UndoPause.None) return;
            // Count down only if EVERY reason is clear; any one holds the offer still.
            foreach (UndoPause flag in new[] { UndoPause.Hover, UndoPause.Focus, UndoPause.Assistive })
            {
                if ((reason & flag) == 0) continue;
                bool current = (_paused & flag) != 0;
                // Setting a flag to the state it already has does nothing, so repeats do not stack
                // pauses.
                if (paused == current) continue;
                if (paused)
                {
                    _paused |= flag;
                    _clock.Pause(now);
                }
                else
                {
                    _paused &= ~flag;
                    _clock.Resume(now);
                }
            }
        }

        public QuickUndoState State(TimeSpan now)
        {
            // The checks run in priority order: Used, then Closed, then time left.
            if (_used) return QuickUndoState.Used;
            if (_closed) return QuickUndoState.Closed;
            return _clock.IsFinished(now) ? QuickUndoState.Lingering : QuickUndoState.Offered;
        }

        // The ring only belongs on a live, on-screen offer.
        public bool RingVisible(TimeSpan now) { return State(now) == QuickUndoState.Offered; }

        /// <summary>
        /// Before Start, the whole window is shown rounded up, e.g. 10 for 10 000 ms.
        /// </summary>
        public int SecondsShown(TimeSpan now)
        {
            return _clock.IsStarted ? _clock.SecondsShown(now) : (int)Math.Ceiling(Window.TotalSeconds);
        }

        public double Fraction(TimeSpan now)
        {
            // Before Start the ring reads full (1.0).
            return _clock.IsStarted ? _clock.Fraction(now) : 1.0;
        }

        // Treated as used the moment it is invoked; the first use returns true and later
        // clicks are ignored. A closed offer is not undoable.
        public bool CanUndo { get { return !_used && !_closed; } }

        /// <summary>
        /// Works in the Lingering state too; only a use or a close ends the offer.
        /// </summary>
        public bool TryUse()
        {
            if (!CanUndo) return false;
            _used = true;
            return true;
        }

        public void Close()
        {
            _closed = true;
        }
    }
}

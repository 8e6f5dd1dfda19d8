using System;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// The short wait before a card's primary action becomes available, so a double click arrives
    /// too late to press the thing it was aimed at: what is under the cursor, a link or the button,
    /// changes the instant the card appears. Testable with explicit time.
    /// </summary>
    public sealed class ArmingGate
    {
        /// <summary>Long enough to catch a second click, short enough to be unnoticed.</summary>
        public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(800);

        private TimeSpan? _startedAt;
        private bool _visible;
        private bool _active;

        /// <summary>Whether the action may be performed. Once true it stays, until the card goes away.</summary>
        public bool IsArmed { get; private set; }

        /// <summary>Whether the countdown is running, so the card can grey its action out meanwhile.</summary>
        public bool IsCounting { get { return _startedAt.HasValue && !IsArmed; } }

        /// <summary>How many waits have begun, for telling a restart apart from one that never stopped.</summary>
        public int Starts { get; private set; }

        /// <summary>Forget everything: the card is gone, so the next one waits as well.</summary>
        public void Reset()
        {
            IsArmed = false;
            _startedAt = null;
            _visible = false;
            _active = false;
        }

        /// <summary>
        /// Report what the window is doing. The wait starts once the card is showing and the window
        /// is active, and stops again if either is no longer true.
        /// </summary>
        public bool Update(bool contentVisible, bool windowActive, TimeSpan now)
        {
            _visible = contentVisible;
            _active = windowActive;
            // An armed gate ignores visibility changes, so hiding and reshowing the same card
            // never makes the user wait again.
            if (IsArmed)
            {
                return false; // Once armed, it never arms anything again until the next card.
            }

            // Losing visibility or focus throws the wait away entirely; when both return the wait
            // starts over from zero rather than resuming.
            if (!_visible || !_active)
            {
                _startedAt = null;
                return false;
            }

            if (_startedAt.HasValue)
            {
                return false; // Already waiting; nothing restarts it.
            }

            _startedAt = now;
            // Counts only real starts, so a card that lost focus twice and came back shows three
            // here.
            Starts++;
            return true;
        }

        /// <summary>Move the clock. Only its own wait can arm it, and only while the card is still showing.</summary>
        public bool Tick(TimeSpan now)
        {
            if (IsArmed || !_startedAt.HasValue || !_visible || !_active)
            {
                return false;
            }

            // With the 800 ms delay, a wait started at 1.0 s arms on the first tick at or after
            // 1.8 s.
            if (now - _startedAt.Value < Delay)
            {
                return false;
            }

            IsArmed = true;
            return true;
        }

        /// <summary>How long is left, for the small countdown next to the wait.</summary>
        public TimeSpan Remaining(TimeSpan now)
        {
            if (IsArmed)
            {
                return TimeSpan.Zero;
            }

            if (!_startedAt.HasValue)
            {
                // Not waiting yet reports the full delay, so the countdown reads full rather than
                // empty before it begins.
                return Delay;
            }

            var left = Delay - (now - _startedAt.Value);
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }
    }
}

using System;
using System.Collections.Generic;
using MelleVel.Core.Links;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Decides what each incoming link does, debouncing repeats per kind or per pair and holding
    /// unsolicited links after repeated declines.
    /// </summary>
    public sealed class LinkRouter
    {
        public static readonly TimeSpan OpenDebounce = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan SafeActionDebounce = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan DeclineWindow = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan ThrottleTime = TimeSpan.FromSeconds(60);
        public const int DeclinesBeforeThrottle = 3;

        /// <summary>
        /// Holds the last time each link kind fired; entries are never removed.
        /// </summary>
        private readonly Dictionary<MelleVelLinkKind, TimeSpan> _lastFired =
            new Dictionary<MelleVelLinkKind, TimeSpan>();
        /// <summary>
        /// Keyed by pair id, so applying pair A does not suppress a prompt link for pair B within
        /// the same second.
        /// </summary>
        private readonly Dictionary<long, TimeSpan> _lastAppliedPair = new Dictionary<long, TimeSpan>();
        private readonly Queue<TimeSpan> _declines = new Queue<TimeSpan>();
        private TimeSpan? _throttledUntil;

        public bool IsThrottled(TimeSpan now)
        {
            return _throttledUntil.HasValue && now < _throttledUntil.Value;
        }

        public LinkRoute Route(MelleVelLink link, bool applyLinksAllowed, TimeSpan now)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));

            switch (link.Kind)
            {
                case MelleVelLinkKind.Open:
                    return Debounced(link.Kind, OpenDebounce, now) ? LinkRoute.Ignore : LinkRoute.ShowHome;
                case MelleVelLinkKind.Restore:
                    return Debounced(link.Kind, SafeActionDebounce, now) ? LinkRoute.Ignore : LinkRoute.Restore;
                case MelleVelLinkKind.TrailOff:
                    return Debounced(link.Kind, SafeActionDebounce, now) ? LinkRoute.Ignore : LinkRoute.TrailOff;
                case MelleVelLinkKind.AddPair:
                    // Re-offers the in-hand pair, so it carries the link clock too rather than
                    // playing the success animation on top of an already finished save.
                    return Debounced(link.Kind, OpenDebounce, now) ? LinkRoute.Ignore : LinkRoute.SavePair;
                case MelleVelLinkKind.ApplyPair:
                    // With apply links disabled, an apply link falls back to opening home instead
                    // of being dropped.
                    if (!applyLinksAllowed) return LinkRoute.ShowHome;
                    // Collapse a burst (share relay forwarding, double click) while keeping a
                    // deliberate, spaced-out re-confirm of the same pair. The pattern is the
                    // shared one: the clock is stored only when the link fires, so a link landing
                    // inside the window neither fires nor extends it.
                    return DebouncedPair(link.PairId, OpenDebounce, now) ? LinkRoute.Ignore : LinkRoute.ApplyPair;
                default:
                    // Links not matched above are checked against the apply setting first, then
                    // the throttle; the throttle never applies to the explicit kinds above.
                    if (link.IsApply && !applyLinksAllowed) return LinkRoute.ShowHome;
                    if (IsThrottled(now)) return LinkRoute.Ignore;
                    return link.Kind == MelleVelLinkKind.ApplyTrail ? LinkRoute.ConfirmTrail : LinkRoute.NewerVersion;
            }
        }

        /// <summary>
        /// Example: declines at 0 s, 30 s and 59 s trip the hold until 119 s; a decline at 61 s
        /// would first drop the one at 0 s.
        /// </summary>
        public void RecordDecline(TimeSpan now)
        {
            // Enough refusals within the window trip the hold; the count starts over afterwards.
            while (_declines.Count > 0 && now - _declines.Peek() > DeclineWindow) _declines.Dequeue();
            _declines.Enqueue(now);
            if (_declines.Count < DeclinesBeforeThrottle) return;

            // Clearing means the next hold needs three fresh declines, not one more.
            _declines.Clear();
            _throttledUntil = now + ThrottleTime;
        }

        /// <summary>
        /// Returns true to suppress; the time is stored only when the link is let through.
        /// </summary>
        private bool Debounced(MelleVelLinkKind kind, TimeSpan window, TimeSpan now)
        {
            TimeSpan last;
            if (_lastFired.TryGetValue(kind, out last) && now - last < window) return true;
            _lastFired[kind] = now;
            return false;
        }

        private bool DebouncedPair(long pairId, TimeSpan window, TimeSpan now)
        {
            TimeSpan last;
            if (_lastAppliedPair.TryGetValue(pairId, out last) && now - last < window) return true;
            _lastAppliedPair[pairId] = now;
            return false;
        }
    }
}

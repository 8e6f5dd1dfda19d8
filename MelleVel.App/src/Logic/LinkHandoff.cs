/*
 * Hands a link to another execution context through an injected posting function and blocks the
 * calling thread until that context answers. Offer posts a delegate that runs accept and records
 * the answer in a shared completion source. It runs handle only after the answer is recorded, so
 * the caller is released before handling finishes. If the posted work reports settled while no
 * answer is recorded, the offer counts as declined.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVel.App.Logic
{
    public sealed class LinkHandoff
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(1000);

        private readonly Func<Action, IPostedWork> _post;
        private readonly TimeSpan _timeout;
        private int _offers;

        public LinkHandoff(Func<Action, IPostedWork> post) : this(post, DefaultTimeout) { }

        public LinkHandoff(Func<Action, IPostedWork> post, TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
            _post = post ?? throw new ArgumentNullException(nameof(post));
            _timeout = timeout;
        }

        public int Offers { get { return _offers; } }

        public HandoffResult Offer(Func<bool> accept, Action handle)
        {
            if (accept == null) throw new ArgumentNullException(nameof(accept));
            if (handle == null) throw new ArgumentNullException(nameof(handle));

            Interlocked.Increment(ref _offers);
            var decided = new TaskCompletionSource<bool>();
            var posted = _post(delegate
            {
                bool ok = false;
                try { ok = accept(); }
                finally { decided.TrySetResult(ok); }
                if (ok) handle();
            });
            posted.WhenSettled(delegate { decided.TrySetResult(false); });

            // Example with the default 1000 ms: a still-queued link retracted at 1000 ms returns
            // TimedOut, while a running one that answers at 1500 ms is still reported as Accepted
            // or Declined.
            if (!decided.Task.Wait(_timeout))
            {
                // No answer in time. Only a still-queued link may be retracted; one the dispatcher
                // has already started gets one more timeout to finish.
                if (posted.TryCancel()) return HandoffResult.TimedOut;
                if (!decided.Task.Wait(_timeout)) return HandoffResult.TimedOut;
            }
            return decided.Task.Result ? HandoffResult.Accepted : HandoffResult.Declined;
        }
    }
}

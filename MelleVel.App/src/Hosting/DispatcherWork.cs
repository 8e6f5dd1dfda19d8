using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelleVel.App.Logic;

namespace MelleVel.App.Hosting
{
    // The production `IPostedWork` — wraps a WPF
    // `DispatcherOperation` so the library-owned apply plan can be deferred to the
    // UI thread and cancelled if it has not started. `IPostedWork` is a library interface
    // (no WPF), which is why this adapter lives in the App assembly.
    internal sealed class DispatcherWork : IPostedWork
    {
        /// <summary>
        /// Cancellation and settlement both go through this one operation, so the handle must
        /// outlive the post.
        /// </summary>
        private readonly DispatcherOperation _operation;

        public DispatcherWork(DispatcherOperation operation)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        public static IPostedWork Post(System.Windows.Threading.Dispatcher dispatcher, Action work)
        {
            return new DispatcherWork(dispatcher.InvokeAsync(work));
        }

        public void WhenSettled(Action continuation)
        {
            if (continuation == null)
                throw new ArgumentNullException(nameof(continuation));
            // Runs on the thread pool, not the UI thread, and fires whether the work completed,
            // faulted or was aborted.
            _operation.Task.ContinueWith(_ => continuation(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }

        public bool TryCancel()
        {
            // Abort succeeds only while the operation is still pending; once it has started or
            // finished this returns false.
            return _operation.Abort();
        }
    }
}

/*
 * Runs asynchronous operations one at a time, in the order they were enqueued, and raises
 * BusyChanged when the queue turns busy or idle. Each Enqueue puts a new completion source in as
 * the tail and starts its operation once the previous tail completes. That source is completed in
 * a finally, so the chain moves on even if an operation throws, while the task returned to the
 * caller still carries the failure.
 */
using System;
using System.Threading.Tasks;

namespace MelleVel.App.Logic
{
    public sealed class OperationQueue
    {
        public event EventHandler BusyChanged;

        Task _tail = Task.CompletedTask;
        int _pending;

        public bool IsBusy { get { return _pending > 0; } }

        public Task Enqueue(Func<Task> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            var previous = _tail;
            // Completed in a finally, so a failed operation still releases the next one.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _tail = finished.Task;
            _pending += 1;
            if (_pending == 1) BusyChanged?.Invoke(this, EventArgs.Empty);

            return RunAfterAsync(previous, operation, finished);
        }

        async Task RunAfterAsync(Task previous, Func<Task> operation, TaskCompletionSource<bool> finished)
        {
            try
            {
                // Tails are only ever completed with SetResult, so this await does not throw.
                await previous.ConfigureAwait(true);
                await operation().ConfigureAwait(true);
            }
            finally
            {
                try
                {
                    _pending -= 1;
                    // Raised only when the last pending operation has finished.
                    if (_pending == 0) BusyChanged?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    finished.SetResult(true);
                }
            }
        }
    }
}

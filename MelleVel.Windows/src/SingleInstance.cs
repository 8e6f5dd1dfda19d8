using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVel.Windows
{
    public sealed class SingleInstance : IDisposable
    {
        // Upper bound a launcher waits for a primary to acknowledge the arguments.
        public static readonly TimeSpan DefaultSendTimeout = TimeSpan.FromSeconds(3);

        // Bounds the wait on the dispatch callback.
        // Without it one stuck callback stalls every later connection's
        // acknowledgement — a remote liveness failure for the pipe.
        public static readonly TimeSpan DispatchTimeout = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Whole-message deadline for one connection, however slowly the peer sends.
        /// </summary>
        static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Bounds both writing the acknowledgement and waiting for the client to disconnect.
        /// </summary>
        static readonly TimeSpan AcknowledgeTimeout = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// Dispose waits at most this long for the listener before releasing the mutex anyway.
        /// </summary>
        static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(2);
        static readonly TimeSpan ServerRetryDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Caps a caller's timeout so a launcher cannot wait indefinitely for a primary.
        /// </summary>
        static readonly TimeSpan MaxSendTimeout = TimeSpan.FromMinutes(1);
        const byte AckAccepted = 1;
        const byte AckRejected = 0;
        const int PipeBufferBytes = 4096;

        readonly string _scope;
        readonly int _sessionId;
        readonly object _gate = new object();

        // Both guarded by `_gate`, along with _disposed.
        Mutex _mutex;
        /// <summary>
        /// Null until StartServer runs; non-null also marks the listener as started.
        /// </summary>
        CancellationTokenSource _serverStop;
        Task _serverTask;

        // Volatile on its own: the server observes it without taking `_gate`,
        // which Dispose holds while it waits for the server to notice.
        volatile bool _draining;
        bool _disposed;

        public SingleInstance()
            : this(CurrentUserSid()) { }

        // Named by scope and by session: a user with more than one desktop
        // session gets one primary per session.
        public SingleInstance(string scope)
            : this(scope, sessionId: CurrentSessionId()) { }

        // Seam for tests: spawn a second manager in the same session, and emulate
        // the cross-session pipe name without a second interactive desktop.
        internal SingleInstance(string scope, int sessionId)
        {
            if (!IsValidScope(scope))
                throw new ArgumentException("Scope must be 1-128 characters of A-Z, a-z, 0-9 and '-'.", "scope");
            if (sessionId < 0) throw new ArgumentOutOfRangeException("sessionId");
            _scope = scope;
            _sessionId = sessionId;
        }

        /// <summary>
        /// Local, so each session has its own mutex even for the same scope.
        /// </summary>
        public string MutexName { get { return "Local\\" + ObjectName; } }
        /// <summary>
        /// The session id in the pipe name keeps a launcher from reaching a primary in another
        /// session.
        /// </summary>
        public string PipeName { get { return ObjectName + "." + _sessionId.ToString(CultureInfo.InvariantCulture); } }
        public bool IsPrimary { get { lock (_gate) return _mutex != null; } }
        public bool IsDraining { get { return _draining; } }
        string ObjectName { get { return "MelleVel." + _scope; } }

        // Idempotent: once held, later calls report success rather than
        // disposing and re-acquiring the mutex on every startup path.
        public bool TryAcquire()
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                if (_mutex != null) return true;

                Mutex candidate = null;
                try
                {
                    bool createdNew;
                    // Secured to the current user's SID so another account cannot open and hold
                    // it.
                    candidate = new Mutex(true, MutexName, out createdNew, InstanceSecurity.CreateMutexSecurity(CurrentUserIdentifier()));
                    // `createdNew` is true exactly when this process created the
                    // mutex with initial ownership. The creating constructor
                    // already holds it; WaitOne stays as a backstop for a
                    // mutex left abandoned.
                    bool held = createdNew;
                    if (!held)
                    {
                        // Zero timeout: a live primary means this process loses at once rather
                        // than waiting.
                        try { held = candidate.WaitOne(0); }
                        catch (AbandonedMutexException) { held = true; }
                    }
                    if (!held) return false;
                    _mutex = candidate;
                    // Cleared so the finally keeps the owned mutex open.
                    candidate = null;
                    InstanceTrace.Write("mutex.acquired", MutexName);
                    return true;
                }
                // A same-named mutex owned by another principal denies the open
                // rather than reporting abandonment. Treat that as losing the
                // election: startup must never throw for a scenario a foreign
                // owner can create on demand.
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    return false;
                }
                finally
                {
                    if (candidate != null) candidate.Dispose();
                }
            }
        }

        // Serialises and validates BEFORE the connect: invalid arguments must
        // be refused with no pipe I/O, and the double-launch must be told
        // synchronously so it can exit non-zero with one line rather than
        // timing out.
        public bool SendToPrimary(string[] args, TimeSpan timeout)
        {
            return SendToPrimaryAsync(args, timeout, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        // Encodes within InstanceMessage's caps (at most sixteen arguments,
        // four kibibytes in total) and rejects violations with
        // ArgumentException before the pipe is opened.
        public async Task<bool> SendToPrimaryAsync(IReadOnlyList<string> args, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Encoding runs first, so bad arguments throw ArgumentException before any timeout
            // check or pipe I/O.
            var message = InstanceMessage.Encode(args ?? throw new ArgumentNullException("args"));
            if (timeout <= TimeSpan.Zero || timeout > MaxSendTimeout) throw new ArgumentOutOfRangeException("timeout");
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // One budget covers connect, write and acknowledgement together.
                budget.CancelAfter(timeout);
                try
                {
                    using (var client = CreateClient())
                    using (budget.Token.Register(DisposeState, client))
                    {
                        InstanceTrace.Write("send.connect", PipeName);
                        // Connect times out by itself too; either path lands in the pipe-failure
                        // handler.
                        await client.ConnectAsync((int)timeout.TotalMilliseconds, budget.Token).ConfigureAwait(false);
                        // A pipe created by another principal must not answer in the
                        // primary's place.
                        if (!InstanceSecurity.IsOwnedBy(client, CurrentUserIdentifier()))
                        {
                            InstanceTrace.Write("send.foreign-server", null);
                            return false;
                        }
                        await client.WriteAsync(message, 0, message.Length, budget.Token).ConfigureAwait(false);
                        await client.FlushAsync(budget.Token).ConfigureAwait(false);
                        InstanceTrace.Write("send.written", message.Length.ToString(CultureInfo.InvariantCulture) + "B");
                        var ack = new byte[1];
                        int read = await client.ReadAsync(ack, 0, 1, budget.Token).ConfigureAwait(false);
                        // Zero bytes read, meaning the server closed without answering, counts as
                        // not accepted.
                        bool accepted = read == 1 && ack[0] == AckAccepted;
                        InstanceTrace.Write("send.ack", read == 1 ? (accepted ? "accepted" : "rejected") : "none");
                        return accepted;
                    }
                }
                catch (Exception ex) when (IsPipeFailure(ex))
                {
                    // Caller cancellation propagates; only the budget running out, or a pipe
                    // fault, becomes false.
                    cancellationToken.ThrowIfCancellationRequested();
                    InstanceTrace.Write("send.failed", ex.GetType().Name);
                    return false;
                }
            }
        }

        public Task StartServer(Func<string[], bool> onArgs, CancellationToken cancellationToken)
        {
            if (onArgs == null) throw new ArgumentNullException("onArgs");
            CancellationTokenSource stop;
            Task serving;
            lock (_gate)
            {
                ThrowIfDisposed();
                // Listening without the mutex would let two processes answer the same pipe name.
                if (_mutex == null) throw new InvalidOperationException("Only the primary instance may listen; call TryAcquire first.");
                if (_serverStop != null) throw new InvalidOperationException("The listener is already running.");
                // Linked, so cancelling the caller's token drains the listener
                // exactly as Dispose does.
                stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _serverStop = stop;
            }
            // Runs outside the gate, so StartServer never holds the lock across task startup.
            serving = Task.Run(async delegate
            {
                try { await ServeAsync(onArgs, stop.Token).ConfigureAwait(false); }
                finally
                {
                    // Announced only once the listener loop has returned.
                    InstanceTrace.Write("serve.stopped", null);
                    // The listener owns the token source and disposes it here, after the loop has
                    // stopped using it.
                    stop.Dispose();
                }
            });
            // Published only after the service exists.
            lock (_gate)
            {
                // Dispose reading a null task here simply skips the drain wait.
                _serverTask = serving;
            }
            return serving;
        }

        // Idempotent; the mutex stays owned, only new handoffs are rejected.
        public void StopAccepting()
        {
            // Read and write are not atomic, so a racing second call may trace twice; the flag
            // ends the same.
            if (_draining) return;
            _draining = true;
            InstanceTrace.Write("serve.draining", null);
        }

        // Drains the listener before the mutex is released, so a successor
        // cannot take over while a handoff is still being answered.
        public void Dispose()
        {
            Mutex mutex;
            CancellationTokenSource stop;
            Task serving;
            lock (_gate)
            {
                if (_disposed) return;
                // Draining is set with disposal so a connection already accepted is answered as
                // rejected.
                _disposed = true;
                _draining = true;
                mutex = _mutex;
                stop = _serverStop;
                serving = _serverTask;
                // Fields are cleared under the lock; the slow shutdown below runs outside it.
                _mutex = null;
                _serverStop = null;
                _serverTask = null;
            }

            if (stop != null)
            {
                // The token source may already be disposed if the listener finished on its own.
                try { stop.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            if (serving != null)
            {
                // Bounded: a listener that does not stop in time does not keep the mutex from
                // being released.
                try { serving.Wait(DrainTimeout); }
                // Cancellation may surface as the task's own exception. It does
                // not matter here: the listener is already gone.
                catch (AggregateException) { }
            }
            if (mutex != null)
            {
                // Release fails when Dispose runs on a thread other than the acquiring one; the
                // handle is closed regardless.
                try { mutex.ReleaseMutex(); }
                catch (ApplicationException) { }
                mutex.Dispose();
                InstanceTrace.Write("mutex.released", MutexName);
            }
        }

        // Restricting the alphabet keeps a crafted scope string from escaping
        // the `Local\` prefix with separators.
        internal static bool IsValidScope(string scope)
        {
            // Up to 128 ASCII letters, digits and hyphens; anything else, including empty, fails.
            if (string.IsNullOrEmpty(scope) || scope.Length > 128) return false;
            foreach (char ch in scope)
            {
                bool letter = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
                bool digit = ch >= '0' && ch <= '9';
                if (!letter && !digit && ch != '-') return false;
            }
            return true;
        }

        void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("SingleInstance");
        }

        static int CurrentSessionId()
        {
            // Windows session id of this process; zero is valid.
            using (var process = Process.GetCurrentProcess()) return process.SessionId;
        }

        static string CurrentUserSid()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                string sid = identity.User?.Value;
                if (string.IsNullOrEmpty(sid)) throw new InvalidOperationException("The current Windows user has no SID.");
                return sid;
            }
        }

        // MutexSecurity/PipeSecurity are constructed from the SID itself (see
        // InstanceSecurity), so no caller ever translates a SID into a name.
        static SecurityIdentifier CurrentUserIdentifier()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return identity.User ?? throw new InvalidOperationException("The current Windows user has no SID.");
        }

        async Task ServeAsync(Func<string[], bool> onArgs, CancellationToken token)
        {
            NamedPipeServerStream server = null;
            while (!token.IsCancellationRequested)
            {
                // The server object is handed to the `using` only on a clean
                // creation; a failed creation is retried after a delay instead
                // of letting an exception escape and leave `Task.Run` Faulted.
                bool creationFailed = false;
                // One pipe instance at a time, created fresh for each connection.
                try { server = CreateServer(); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    creationFailed = true;
                }

                if (creationFailed)
                {
                    // Returns when cancelled during the retry delay, ending the listener.
                    if (!await DelayAsync(ServerRetryDelay, token).ConfigureAwait(false)) return;
                    continue;
                }

                using (server)
                {
                    string[] received = null;
                    bool connected = false;
                    try
                    {
                        // Disposing the server on cancellation unblocks a wait that ignores the
                        // token.
                        using (token.Register(DisposeState, server))
                        {
                            await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                            connected = true;
                            InstanceTrace.Write("serve.accepted", PipeName);
                            received = await ReceiveAsync(server, token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex) when (IsPipeFailure(ex))
                    {
                        // Cancellation ends the loop without answering; any other failure still
                        // answers a connected peer.
                        if (token.IsCancellationRequested) break;
                        InstanceTrace.Write("serve.dropped", ex.GetType().Name);
                        // Fall through: a connected peer is still answered.
                    }

                    // Nothing to acknowledge when no client ever connected.
                    if (!connected) continue;

                    // Short-circuits: malformed input, draining or cancellation never reaches the
                    // callback.
                    bool accepted = received != null && !_draining && !token.IsCancellationRequested && Dispatch(onArgs, received);
                    InstanceTrace.Write("serve.decided", received == null ? "malformed"
                        : accepted ? "accepted" : (_draining ? "rejected-draining" : "rejected"));
                    // A malformed or rejected message still gets an explicit rejection byte.
                    await AcknowledgeAsync(server, accepted).ConfigureAwait(false);
                    received = null;   // release any sensitive arguments before the next iteration
                }
                // Cleared so a failed creation on the next pass does not reuse a disposed stream.
                server = null;
            }
        }

        // Bounded callback wait: a synchronous wait would let one stuck
        // callback stall every later connection's acknowledgement. On timeout
        // the connection is answered as not taken.
        static bool Dispatch(Func<string[], bool> onArgs, string[] received)
        {
            InstanceTrace.Write("serve.dispatch", null);
            bool taken = false;
            // A dedicated background thread, so a stuck callback neither blocks process exit nor
            // occupies a pool thread.
            var worker = new Thread(delegate ()
            {
                try { taken = onArgs(received); }
                // A callback fault is that callback's outcome, never the
                // listener's: the connection is answered as not taken.
                catch (Exception) { taken = false; }
            })
            { IsBackground = true, Name = "mellevel-instance-dispatch" };
            worker.Start();
            // On timeout the thread keeps running and its later result is discarded.
            if (worker.Join(DispatchTimeout)) return taken;
            InstanceTrace.Write("serve.dispatch-timeout", null);
            return false;
        }

        // Bounded as a whole, not paced one byte at a time: a peer dribbling
        // bytes can keep each individual read inside any per-iteration timeout,
        // which would pin the only listener. ReadAsync has no timeout overload
        // on .NET Framework 4.8, so cancellation against a watchdog is used.
        static async Task<string[]> ReceiveAsync(NamedPipeServerStream server, CancellationToken token)
        {
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Linked to the stop token, so shutdown also cuts a receive short.
                budget.CancelAfter(ReceiveTimeout);
                using (budget.Token.Register(DisposeState, server))
                {
                    var header = await ReadExactlyAsync(server, InstanceMessage.HeaderBytes, budget.Token).ConfigureAwait(false);
                    int bodyLength;
                    string reason;
                    // A header rejected by TryReadHeader never triggers the body allocation.
                    if (header == null || !InstanceMessage.TryReadHeader(header, out bodyLength, out reason)) return null;
                    var body = await ReadExactlyAsync(server, bodyLength, budget.Token).ConfigureAwait(false);
                    string[] decoded;
                    if (body == null || !InstanceMessage.TryDecodeBody(body, out decoded, out reason)) return null;
                    return decoded;
                }
            }
        }

        // A decided-but-unread pipe would surface to the launcher as a failure
        // and invite a retry against a primary that already acted; bound the
        // echo so a peer that stops reading cannot hold the listener.
        static async Task AcknowledgeAsync(NamedPipeServerStream server, bool accepted)
        {
            // Not linked to the stop token, so a connection being drained still receives its
            // answer.
            using (var budget = new CancellationTokenSource())
            {
                budget.CancelAfter(AcknowledgeTimeout);
                using (budget.Token.Register(DisposeState, server))
                {
                    await TryWriteAckAsync(server, accepted ? AckAccepted : AckRejected, budget.Token).ConfigureAwait(false);
                    // The acknowledgement is confirmed by the client's own
                    // disconnect: this read completes only once the client has
                    // read the byte and gone. Without it the server can Dispose
                    // the instant WriteAsync returns and truncate the one-byte answer.
                    try { await server.ReadAsync(new byte[1], 0, 1, budget.Token).ConfigureAwait(false); }
                    catch (Exception ex) when (IsPipeFailure(ex)) { }
                }
            }
        }

        // Pipe failures are swallowed: the peer may already be gone.
        static async Task TryWriteAckAsync(PipeStream pipe, byte ack, CancellationToken token)
        {
            try
            {
                await pipe.WriteAsync(new byte[] { ack }, 0, 1, token).ConfigureAwait(false);
                await pipe.FlushAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsPipeFailure(ex)) { }
        }

        static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset, token).ConfigureAwait(false);
                // Zero means the peer closed early; the partial message is discarded.
                if (read <= 0) return null;
                offset += read;
            }
            return buffer;
        }

        static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken token)
        {
            try { await Task.Delay(delay, token).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) { return false; }
        }

        // Not FirstPipeInstance: the mutex already decides which process is
        // the primary.
        NamedPipeServerStream CreateServer()
        {
            // Owner-only DACL with a network deny; PipeOptions.CurrentUserOnly
            // is not available on .NET Framework.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User ?? throw new InvalidOperationException("The current Windows user has no SID.");
                // Max one instance: only one connection is served at a time.
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, PipeBufferBytes, PipeBufferBytes,
                    InstanceSecurity.CreatePipeSecurity(user));
            }
        }

        // Identification: enough to know which SID is listening (the foreign-server
        // check) without handing the server an impersonation token.
        NamedPipeClientStream CreateClient()
        {
            // The local machine only; combined with the network deny, the pipe cannot be reached
            // remotely.
            return new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        }

        static void DisposeState(object state)
        {
            ((IDisposable)state).Dispose();
        }

        // AbandonedMutexException is deliberately absent: it is handled by
        // WaitOne at acquisition.
        static bool IsPipeFailure(Exception ex)
        {
            // Covers timeouts, cancellation, disposal from the registered callbacks, and a pipe in
            // the wrong state.
            return ex is IOException || ex is TimeoutException || ex is OperationCanceledException
                || ex is ObjectDisposedException || ex is UnauthorizedAccessException
                || ex is InvalidOperationException;
        }
    }
}

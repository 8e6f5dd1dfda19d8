/*
 * Provides a cross-session named mutex, per user or per scope, that callers hold while changing
 * the scheme. TryAcquire opens or creates the mutex with an owner-only DACL, waits up to the
 * timeout, and returns a disposable that releases it, or null when the wait times out.
 */
using System;
using System.Security.Principal;
using System.Threading;
using MelleVel.Core.Scheme;

namespace MelleVel.Windows
{
    // Real mutex-backed implementation. Name: `Global\MelleVel.Mutation.<sid>`
    // - Global (not Local) so mutations in different sessions also serialise.
    public sealed class SchemeMutationLock : ISchemeMutationLock
    {
        readonly string _scope;

        // An unscoped lock is named by the current user's SID.
        public SchemeMutationLock() { }

        public SchemeMutationLock(string scope)
        {
            if (!SingleInstance.IsValidScope(scope))
                throw new ArgumentException("Scope must be 1-128 characters of A-Z, a-z, 0-9 and '-'.", "scope");
            _scope = scope;
        }

        public string MutexName { get { return "Global\\" + ObjectName; } }
        /// <summary>
        /// The SID is looked up on every access when no scope was given.
        /// </summary>
        string ObjectName { get { return "MelleVel.Mutation." + (_scope ?? CurrentUserSid()); } }

        public IDisposable TryAcquire(TimeSpan timeout)
        {
            // WaitOne takes at most int.MaxValue milliseconds, so longer or negative timeouts are
            // refused up front.
            if (timeout < TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException("timeout");
            var mutex = Open();
            try
            {
                bool acquired;
                try { acquired = mutex.WaitOne(timeout); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return null;
                var held = new Held(mutex);
                // Clearing the local hands ownership to Held so the finally block does not dispose
                // it.
                mutex = null;
                return held;
            }
            finally { if (mutex != null) mutex.Dispose(); }
        }

        Mutex Open()
        {
            // Owner-only DACL, matching the primary's instance mutex.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User ?? throw new InvalidOperationException("The current Windows user has no SID.");
                // Opens the existing mutex when the name already exists; the security descriptor
                // applies only when this call creates it.
                return new Mutex(false, MutexName, out _, InstanceSecurity.CreateMutexSecurity(user));
            }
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

        // The reference is taken and cleared before releasing, so only one
        // caller ever releases and disposes the handle.
        sealed class Held : IDisposable
        {
            Mutex _mutex;

            public Held(Mutex mutex) { _mutex = mutex; }

            public void Dispose()
            {
                var mutex = Interlocked.Exchange(ref _mutex, null);
                if (mutex == null) return;
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that is swallowed so the handle is still disposed.
                try { mutex.ReleaseMutex(); }
                catch (ApplicationException) { }
                mutex.Dispose();
            }
        }
    }
}

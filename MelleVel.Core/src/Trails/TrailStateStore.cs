/*
 * Keeps two small files in the state directory, the desired trail state and the worker's status,
 * serialized through TrailStateSerializer and written through AtomicFile. Every read goes through
 * TryReadFile, which caps the size, retries briefly on IO errors and treats a missing file as no
 * content, so LoadDesired and LoadStatus return Off or NotRunning with a problem string rather
 * than throwing. UpdateDesired is a read-modify-write under an exclusive handle on a separate lock
 * file: it loads, applies the caller's change and writes only when the intent differs, with the
 * next revision. SaveStatus writes without taking the lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using MelleVel.Core.IO;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// The trail desired state and status files. Desired-state updates are
    /// made under a cross-process lock.
    /// </summary>
    public sealed class TrailStateStore
    {
        public const string DesiredFileName = "trail.json";
        public const string StatusFileName = "trail-status.json";

        /// <summary>Logical cross-process lock file. Never the state file itself.</summary>
        public const string LockFileName = "trail.lock";
        /// <summary>
        /// Both files share this cap; a file of zero bytes or larger than this is reported as a
        /// problem and never read.
        /// </summary>
        public const int MaxFileBytes = 16384;

        /// <summary>How long to keep retrying a busy lock before failing.</summary>
        public static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Total tries for a read that hits an IOException: two retries after 20 ms pauses, and the
        /// third failure is reported.
        /// </summary>
        private const int ReadAttempts = 3;
        private readonly string _stateDir;
        private readonly IClock _clock;
        private readonly TimeSpan _lockTimeout;

        public TrailStateStore(IAppPaths paths, IClock clock, TimeSpan? lockTimeout = null)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _lockTimeout = lockTimeout ?? DefaultLockTimeout;
            // A zero timeout is allowed and makes a busy lock fail on the first attempt, because
            // the retry filter is then never true.
            if (_lockTimeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lockTimeout));
            _stateDir = Path.GetFullPath(paths.StateDir);
        }

        public string DesiredPath { get { return Path.Combine(_stateDir, DesiredFileName); } }
        public string StatusPath { get { return Path.Combine(_stateDir, StatusFileName); } }
        public string LockPath { get { return Path.Combine(_stateDir, LockFileName); } }

        /// <summary>Desired settings. Missing or unreadable yields off.</summary>
        public TrailDesiredState LoadDesired() { string ignored; return LoadDesired(out ignored); }

        public TrailDesiredState LoadDesired(out string problem)
        {
            byte[] content;
            // An unreadable file returns Off with a problem set, while a missing file returns Off
            // with an empty problem, so callers can tell the two apart only by that string.
            if (!TryReadFile(DesiredPath, out content, out problem)) return TrailDesiredState.Off;
            if (content == null) return TrailDesiredState.Off;
            TrailDesiredState state;
            string parseProblem;
            if (TrailStateSerializer.TryReadDesired(content, MaxFileBytes, out state, out parseProblem)) return state;
            problem = DesiredFileName + " is invalid: " + parseProblem;
            return TrailDesiredState.Off;
        }

        /// <summary>
        /// Applies a change under the lock; a repeated desired intent returns
        /// unchanged with the old revision and writes nothing.
        /// </summary>
        public TrailStateUpdate UpdateDesired(Func<TrailDesiredState, TrailDesiredState> change)
        {
            if (change == null) throw new ArgumentNullException(nameof(change));
            // Holding the lock across load, change and write stops two processes from reading the
            // same revision and overwriting each other; disposing the stream releases it.
            using (AcquireLock())
            {
                TrailDesiredState current = LoadDesired();
                // The change runs while the lock is held, so a slow change makes other updaters
                // wait up to their timeout; a null result throws and nothing is written.
                TrailDesiredState desired = change(current) ?? throw new InvalidOperationException("The change returned null.");
                // Idempotent repeats keep the old revision and write nothing.
                if (desired.HasSameIntent(current)) return new TrailStateUpdate(current, current, false);
                // The revision wraps from long.MaxValue back to 1 instead of overflowing; a
                // current revision of 7 becomes 8.
                long revision = current.Revision == long.MaxValue ? 1 : current.Revision + 1;
                // The update returned below carries the previous state, the stamped new state and
                // true to show that a write happened.
                TrailDesiredState stamped = desired.Stamped(revision, _clock.UtcNow);
                AtomicFile.WriteAllBytes(DesiredPath, TrailStateSerializer.WriteDesired(stamped));
                return new TrailStateUpdate(current, stamped, true);
            }
        }

        /// <summary>Runtime status. Missing or unreadable yields not running.</summary>
        public TrailStatus LoadStatus() { string ignored; return LoadStatus(out ignored); }

        public TrailStatus LoadStatus(out string problem)
        {
            byte[] content;
            if (!TryReadFile(StatusPath, out content, out problem)) return TrailStatus.NotRunning;
            if (content == null) return TrailStatus.NotRunning;
            TrailStatus status;
            string parseProblem;
            if (TrailStateSerializer.TryReadStatus(content, MaxFileBytes, out status, out parseProblem)) return status;
            problem = StatusFileName + " is invalid: " + parseProblem;
            return TrailStatus.NotRunning;
        }

        /// <summary>
        /// Stamps the status with the current time, writes it and returns the
        /// stamped status.
        /// </summary>
        public TrailStatus SaveStatus(TrailStatus status)
        {
            if (status == null) throw new ArgumentNullException(nameof(status));
            // Unknown reasons are refused here so they are never written; they can only come from
            // reading a file.
            if (status.PausedReason == TrailPauseReason.Unknown || status.ExitReason == TrailExitReason.Unknown)
                throw new ArgumentException("Unknown reasons are read-only.", nameof(status));
            // The time comes from the injected clock rather than the system clock, so tests can
            // fix it.
            TrailStatus stamped = status.WithUpdatedAt(_clock.UtcNow);
            AtomicFile.WriteAllBytes(StatusPath, TrailStateSerializer.WriteStatus(stamped));
            return stamped;
        }

        private FileStream AcquireLock()
        {
            // Creating the directory lets the lock file be opened on first use.
            Directory.CreateDirectory(_stateDir);
            var timer = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // FileShare.None makes this open fail with IOException while another handle
                    // holds the file; OpenOrCreate creates the lock file once and leaves it in
                    // place afterwards.
                    return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
                }
                catch (IOException) when (timer.Elapsed < _lockTimeout)
                {
                    // Retries every 15 ms until the timeout has passed, roughly 130 tries with the
                    // default 2 seconds.
                    Thread.Sleep(15);
                }
                catch (IOException ex)
                {
                    // Once the timeout has passed, the last IOException is wrapped with a message
                    // naming the busy lock.
                    throw new IOException("trail state is locked by another process", ex);
                }
            }
        }

        private static bool TryReadFile(string path, out byte[] content, out string problem)
        {
            content = null;
            problem = "";
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Sharing read, write and delete lets other processes replace or rewrite the
                    // file during this read; the length check after the read loop catches a file
                    // that shrank.
                    using (var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        long length = handle.Length;
                        if (length == 0 || length > MaxFileBytes)
                        {
                            problem = Path.GetFileName(path) + " is empty or larger than " + MaxFileBytes + " bytes";
                            return false;
                        }
                        // The cast cannot overflow because the length was just limited to
                        // MaxFileBytes.
                        var buffer = new byte[(int)length];
                        int offset = 0;
                        int read;
                        // Read can return fewer bytes than asked, so the loop continues until the
                        // buffer is full or the stream ends.
                        while (offset < buffer.Length && (read = handle.Read(buffer, offset, buffer.Length - offset)) > 0)
                            offset += read;
                        // Throwing an IOException sends a short read into the retry handler, like
                        // any other transient read error.
                        if (offset != buffer.Length) throw new IOException("file shrank while being read");
                        content = buffer;
                        return true;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing file or directory counts as success with null content, which
                    // callers turn into their default without any problem text.
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (IOException) when (attempt < ReadAttempts)
                {
                    // IOExceptions on the first and second attempts pause 20 ms and retry; on the
                    // third the filter fails and the next handler reports it.
                    Thread.Sleep(20);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException || ex is NotSupportedException)
                {
                    // Access, security and unsupported-path errors are reported at once without a
                    // retry, and so is an IOException on the last attempt.
                    problem = "cannot be read: " + ex.Message;
                    return false;
                }
            }
        }
    }
}

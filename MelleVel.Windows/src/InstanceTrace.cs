/*
 * Appends timestamped one-line records of instance-handoff stages to a per-process log file when
 * an environment variable is set. The path is resolved once at type initialisation; when the
 * variable is unset or resolution fails, LogPath stays null and every Write returns at once.
 * Writes are serialised by a lock, reopen the file in append mode on each call, and swallow
 * I/O-related failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelleVel.Windows
{
    // Per-process workflow trace for the instance handoff.
    //
    // Dormant unless the variable names a destination, so a production launch
    // performs no I/O here at all. Each process writes its own `.<pid>` file so
    // a relaunched instance cannot interleave with the one it hands off to.
    public static class InstanceTrace
    {
        public const string PathVariable = "MELLEVEL_INSTANCE_LOG";

        static readonly object Gate = new object();
        /// <summary>
        /// Must stay above LogPath: static initialisers run in textual order, and ResolvePath reads
        /// ProcessId, which would still be zero if it were declared below.
        /// </summary>
        static readonly int ProcessId = CurrentProcessId();
        static readonly string LogPath = ResolvePath();

        public static bool IsEnabled { get { return LogPath != null; } }

        public static void Write(string stage, string detail = null)
        {
            string path = LogPath;
            if (path == null) return;
            var line = new StringBuilder(128);
            // UTC timestamp with seven fractional digits, formatted under the invariant culture so
            // every line parses and sorts the same way.
            line.Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
            line.Append(" pid=").Append(ProcessId.ToString(CultureInfo.InvariantCulture));
            line.Append(' ').Append(stage ?? "?");
            if (!string.IsNullOrEmpty(detail)) line.Append(' ').Append(detail);
            line.Append('\n');
            lock (Gate)
            {
                try
                {
                    // FileShare.ReadWrite and Delete let a viewer hold the file open, or remove
                    // it, while lines are still appended.
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        writer.Write(line.ToString());
                    }
                }
                catch (Exception ex)
                    when (ex is IOException || ex is UnauthorizedAccessException
                        || ex is System.Security.SecurityException || ex is NotSupportedException)
                {
                    // Tracing must never disturb the launch it is observing.
                }
            }
        }

        static string ResolvePath()
        {
            string configured;
            try { configured = Environment.GetEnvironmentVariable(PathVariable); }
            catch (System.Security.SecurityException) { return null; }
            if (string.IsNullOrWhiteSpace(configured)) return null;
            try
            {
                // Example: with the variable set to %TEMP%\mv and process 1234, the result is the
                // expanded full path of mv followed by .1234.log.
                string path = Path.GetFullPath(
                    Environment.ExpandEnvironmentVariables(configured.Trim()));
                string directory = Path.GetDirectoryName(path);
                // A root such as C:\ has no parent directory, so tracing stays off.
                if (string.IsNullOrEmpty(directory)) return null;
                Directory.CreateDirectory(directory);
                // The pid suffix keeps the handoff's two processes apart.
                return path + "." + ProcessId.ToString(CultureInfo.InvariantCulture) + ".log";
            }
            catch (Exception ex)
                when (ex is ArgumentException || ex is NotSupportedException
                    || ex is System.IO.PathTooLongException || ex is IOException
                    || ex is System.Security.SecurityException)
            {
                return null;
            }
        }

        static int CurrentProcessId()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess()) return process.Id;
        }
    }
}

/*
 * Writes a one-line record of an uninstall cleanup attempt to a small log file in the app's state
 * folder. FormatLine turns a restore result and any exception into space-separated key=value
 * fields, and TryAppend adds that line to the file, restarting it when it has grown too large.
 * Both are built to never throw during uninstall.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Logic
{
    public static class UninstallLog
    {
        public const string FileName = "uninstall.log";

        /// <summary>
        /// 64 KiB, checked before each append, so the file can exceed it by one line.
        /// </summary>
        public const long MaxBytes = 64 * 1024;

        public static string FormatLine(DateTimeOffset now, RestoreResult result, Exception error)
        {
            StringBuilder line = new StringBuilder();

            // Timestamps are always written in UTC with the invariant culture.
            line.Append(now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            line.Append(" uninstall-cleanup");

            if (result != null)
            {
                line.Append(" status=").Append(result.Status);
                line.Append(" exit=").Append(result.Succeeded ? 0 : 1);

                if (result.Values.Count > 0)
                {
                    line.Append(" values=");
                    // A value with an empty name is written as (Default); each pair becomes
                    // name:action joined by commas.
                    line.Append(string.Join(",", result.Values.Where(v => v != null).Select(v => Token(v.Name.Length == 0 ? "(Default)" : v.Name) + ":" + Token(v.Action))));
                }

                if (!string.IsNullOrEmpty(result.JournalProblem))
                {
                    line.Append(" journal=\"").Append(Quote(result.JournalProblem)).Append('"');
                }

                if (!string.IsNullOrEmpty(result.Message))
                {
                    line.Append(" message=\"").Append(Quote(result.Message)).Append('"');
                }
            }

            if (error != null)
            {
                // These come after any result fields, so a line with both a result and an error
                // carries two exit fields.
                line.Append(" exit=1 error=").Append(error.GetType().Name);
                line.Append(" message=\"").Append(Quote(error.Message)).Append('"');
            }

            return line.ToString();
        }

        public static bool TryAppend(string stateDirectory, string line)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(stateDirectory))
                {
                    return false;
                }

                Directory.CreateDirectory(stateDirectory);

                string path = Path.Combine(stateDirectory, FileName);

                // A file of 70,000 bytes exceeds 65,536, so it is deleted and the new line starts
                // a fresh log.
                if (new FileInfo(path).Exists && new FileInfo(path).Length > MaxBytes)
                {
                    File.Delete(path);
                }

                // UTF-8 without a byte-order mark.
                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));

                return true;
            }
            catch (Exception)
            {
                // Any failure reports false rather than interrupting uninstall.
                return false;
            }
        }

        private static string Token(string text)
        {
            // Spaces, commas and colons are replaced so a token cannot split the values list;
            // "Arrow, old" becomes "Arrow;_old".
            return DisplayText.Clean(text, 40).Replace(' ', '_').Replace(',', ';').Replace(':', ';');
        }

        private static string Quote(string text)
        {
            // Double quotes become single quotes so the quoted field stays closed.
            return DisplayText.Clean(text, 400).Replace("\"", "'");
        }
    }
}

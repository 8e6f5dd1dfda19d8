using System;
using System.IO;
using System.Security;
using MelleVel.Core;

namespace MelleVel.Windows
{
    /// <summary>
    /// Syntactic validation and normalization for the absolute paths this application registers or keeps
    /// its data under. Nothing here reads the file system.
    /// </summary>
    internal static class LocalPath
    {
        /// <summary>
        /// Longest path accepted; longer input is rejected here rather than truncated later.
        /// </summary>
        public const int MaxLength = 1024;

        /// <summary>
        /// Validates <paramref name="path"/> as an absolute, fully qualified Windows path and returns a
        /// normalized form that is safe to hand to the shell: no relative components and no characters
        /// Explorer would misparse.
        /// </summary>
        /// <param name="path">The proposed absolute path.</param>
        /// <param name="fullPath">The normalized absolute path on success; "" on failure.</param>
        /// <param name="error">Why the path is unusable; "" on success.</param>
        public static bool TryGetFullyQualified(string path, out string fullPath, out string error)
        {
            fullPath = "";
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "path is empty";
                return false;
            }
            // Input is checked as given, before normalization, so the length cap and the character
            // scan apply to what the caller passed in.
            var candidate = path;
            if (candidate.Length > MaxLength)
            {
                error = "path is too long";
                return false;
            }
            foreach (var c in candidate)
            {
                // Control characters and the characters Windows itself reserves in file names.
                if (c < ' ' || c == '"' || c == '<' || c == '>' || c == '|' || c == '*' || c == '?')
                {
                    error = "path contains a character that is not allowed in file names";
                    return false;
                }
            }
            // Only drive-letter and UNC forms pass; "C:foo" and "\foo" are rooted but resolve
            // against the current directory or drive, so GetFullPath alone would accept them.
            if (!IsFullyQualified(candidate))
            {
                error = "path must be absolute (X:\\… or \\\\server\\share\\…)";
                return false;
            }
            // GetFullPath can still fail on syntax the scan above lets through, such as a colon in
            // the middle of a segment; those failures become a false return instead of an
            // exception.
            try
            {
                // Path.GetFullPath normalizes separators, collapses "." / ".." and trims trailing dots/spaces.
                fullPath = Path.GetFullPath(candidate);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                                       || ex is PathTooLongException || ex is SecurityException)
            {
                error = "path is not valid: " + ex.Message;
                return false;
            }
            error = "";
            return true;
        }

        private static bool IsFullyQualified(string path)
        {
            if (System.IO.Path.DirectorySeparatorChar != '\\')
            {
                // Non-Windows runtimes: fall back to the platform's notion of a rooted path.
                return Path.IsPathRooted(path);
            }
            // Drive form: one ASCII letter, a colon, then a separator, for example "C:\".
            if (path.Length >= 3 && IsAsciiLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]))
            {
                return true;
            }
            // UNC form needs a host name right after the two leading separators, so "\\\x" is
            // rejected.
            return path.Length >= 3 && IsSeparator(path[0]) && IsSeparator(path[1]) && !IsSeparator(path[2]); // UNC (\\host\share or //host/share)
        }

        private static bool IsSeparator(char c) => c == '\\' || c == '/';

        private static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
    }
}

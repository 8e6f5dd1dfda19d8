using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// The filesystem layout of cursor outputs and their scheme paths, derived from <see cref="IAppPaths"/>.
    /// Every on-disk name is a literal from this table, never a user-controlled string.
    /// </summary>
    internal sealed class SchemeStoragePaths
    {
        /// <summary>
        /// <c>MAX_PATH</c>: the longest path a cursor loader can handle. Data roots that make a cursor
        /// file path too long are refused rather than half-applied.
        /// </summary>
        public const int MaxCursorPathLength = 259;

        /// <summary>
        /// The suffix of a staging folder name.
        /// </summary>
        private const string StagingSuffix = ".partial";

        private SchemeStoragePaths(string dataRoot, string activeDir, DataRootMatcher matcher)
        {
            DataRoot = dataRoot;
            ActiveDir = activeDir;
            Matcher = matcher;
        }

        /// <summary>The full path of the data root, without a trailing separator.</summary>
        public string DataRoot { get; private set; }

        /// <summary>Finished apply folders live here as <c>&lt;activeDir&gt;\&lt;applyId&gt;</c>.</summary>
        public string ActiveDir { get; private set; }

        /// <summary>The short/long-path-aware containment test for effective cursor file values.</summary>
        public DataRootMatcher Matcher { get; private set; }

        /// <summary>Validates and builds the layout from <paramref name="paths"/>; false when unusable.</summary>
        public static bool TryCreate(IAppPaths paths, Func<string, string> expandEnvironment,
            [NotNullWhen(true)] out SchemeStoragePaths storage, out string problem)
        {
            storage = null;
            string dataRoot;
            // Read turns a throwing property into null, and IsAbsolute then rejects null as not an
            // absolute path.
            if (!TryGetFullPath(Read(() => paths.DataRoot), "data folder", out dataRoot, out problem))
            {
                return false;
            }
            string activeDir;
            if (!TryGetFullPath(Read(() => paths.ActiveDir), "active cursor folder", out activeDir, out problem))
            {
                return false;
            }

            // Scheme values are comma-separated, so a comma anywhere in a cursor path would shift
            // every slot after it.
            if (dataRoot.IndexOf(',') >= 0 || activeDir.IndexOf(',') >= 0)
            {
                problem = "The data folder path contains a comma, which the Windows cursor scheme format " +
                          "cannot represent: " + activeDir;
                return false;
            }

            DataRootMatcher matcher;
            if (!TryCreateMatcher(dataRoot, expandEnvironment, out matcher, out problem))
            {
                return false;
            }
            // Containment is checked with the matcher, not a string prefix, so short and long
            // spellings of the same folder still match.
            if (!matcher.IsInside(activeDir))
            {
                problem = "The active cursor folder is not inside the data folder: " + activeDir;
                return false;
            }

            // The deepest file path is <active-dir>\<40-char apply id>\<arrow.cur>; it must fit.
            if (activeDir.Length + 1 + 40 + 1 + "arrow.cur".Length > MaxCursorPathLength)
            {
                problem = "The data folder path is too long for Windows to load cursors from it: " + activeDir;
                return false;
            }

            storage = new SchemeStoragePaths(dataRoot, activeDir, matcher);
            problem = "";
            return true;
        }

        /// <summary>
        /// Like <see cref="TryCreate"/> but for the registry side only, so it stays usable even when the
        /// active cursor folder is not.
        /// </summary>
        public static bool TryCreateMatcher(IAppPaths paths, Func<string, string> expandEnvironment, [NotNullWhen(true)] out DataRootMatcher matcher, out string problem)
        {
            matcher = null;
            string dataRoot;
            return TryGetFullPath(Read(() => paths.DataRoot), "data folder", out dataRoot, out problem)
                && TryCreateMatcher(dataRoot, expandEnvironment, out matcher, out problem);
        }

        /// <summary>The published folder for this apply id (by the naming contract, never data-derived).</summary>
        public string FolderFor(string applyId)
        {
            return Path.Combine(ActiveDir, applyId);
        }

        /// <summary>
        /// Staging folder for this apply id (<c>&lt;activeDir&gt;\.&lt;id&gt;.partial</c>).
        /// </summary>
        public string StagingFolderFor(string applyId)
        {
            return Path.Combine(ActiveDir, "." + applyId + StagingSuffix);
        }

        /// <summary>True only for a well-formed staging folder name.</summary>
        public static bool IsStagingName(string name)
        {
            // The name must hold at least one character between the leading dot and ".partial",
            // and that middle part must be a valid apply id. That stops a stray dot-folder from
            // being taken for staging.
            return name != null && name.Length > 1 + StagingSuffix.Length && name[0] == '.'
                && name.EndsWith(StagingSuffix, StringComparison.Ordinal)
                && ApplyIds.IsValid(name.Substring(1, name.Length - 1 - StagingSuffix.Length));
        }

        /// <summary>Each role's fixed cursor file name. Never a path, never untrusted.</summary>
        public static string FileName(CursorRole role)
        {
            return CursorRoles.ApiKey(role) + ".cur";
        }

        /// <summary>
        /// True for an absolute path by Windows shell semantics: <c>X:\</c>, a UNC path, or a rooted path.
        /// <c>Path.IsPathRooted</c> alone is host-dependent (always false for <c>X:\</c> on POSIX) and true
        /// for a drive-relative <c>X:relative</c>, so the shape is checked here explicitly.
        /// </summary>
        internal static bool IsAbsolute(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            var value = path;
            // "C:\x" and "C:/x" pass, but "C:x" does not, since that form is relative to the
            // drive's current folder.
            if (value.Length >= 3 && IsDriveLetter(value[0]) && value[1] == ':' && IsSeparator(value[2]))
            {
                return true;
            }
            // A leading "\\" or "//" with at least one more character counts as UNC.
            if (value.Length >= 3 && IsSeparator(value[0]) && IsSeparator(value[1]))
            {
                return true;
            }
            // A single leading '/' counts only on a POSIX host; on Windows "\x" is relative to the
            // current drive and is rejected.
            return Path.DirectorySeparatorChar == '/' && value.Length >= 1 && value[0] == '/';
        }

        private static bool TryCreateMatcher(string dataRoot, Func<string, string> expandEnvironment,
            [NotNullWhen(true)] out DataRootMatcher matcher, out string problem)
        {
            try
            {
                matcher = new DataRootMatcher(dataRoot, expandEnvironment);
                problem = "";
                return true;
            }
            catch (ArgumentException ex)
            {
                // DataRootMatcher can still reject a path the host itself calls usable; it is reported
                // as unusable rather than crashing the action.
                matcher = null;
                problem = "The data folder is not a usable absolute path: " + ex.Message;
                return false;
            }
        }

        private static bool TryGetFullPath(string raw, string what, out string fullPath, out string problem)
        {
            fullPath = "";
            if (!IsAbsolute(raw))
            {
                problem = "The " + what + " is not an absolute path: '" + raw + "'.";
                return false;
            }
            try
            {
                // Trailing separators are trimmed so DataRoot and ActiveDir never end in one, and
                // later Path.Combine and length sums stay exact.
                fullPath = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A root-like input can trim down to nothing or to a bare drive ('X:'), which is not a
                // usable storage root, so fall back to the untrimmed full path.
                if (fullPath.Length == 0 || fullPath.EndsWith(":", StringComparison.Ordinal))
                {
                    fullPath = Path.GetFullPath(raw);
                }
                problem = "";
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || SchemeErrors.IsIo(ex))
            {
                problem = "The " + what + " path is invalid: " + ex.Message;
                return false;
            }
        }

        // IAppPaths is a replaceable seam; a recoverable exception from one of its properties is treated
        // the same as a missing path.
        private static string Read(Func<string> property)
        {
            try
            {
                return property();
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                return null;
            }
        }

        private static bool IsSeparator(char c)
        {
            return c == '\\' || c == '/';
        }

        private static bool IsDriveLetter(char c)
        {
            return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';
        }
    }
}

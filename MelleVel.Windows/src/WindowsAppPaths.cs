using System;
using System.IO;

namespace MelleVel.Windows
{
    /// <summary>
    /// Filesystem layout of the app's local data, derived once from a single root.
    /// <para>
    /// Layout under <see cref="DataRoot"/>:
    /// <code>{DataRoot}\library, {DataRoot}\active, {DataRoot}\state</code>
    /// <see cref="DefaultDataRoot"/> is <c>%LOCALAPPDATA%\MelleVel</c>. Nothing here creates
    /// directories or depends on elevation.
    /// </para>
    /// </summary>
    public sealed class WindowsAppPaths : IAppPaths
    {
        /// <summary>Folder name appended to <c>%LOCALAPPDATA%</c>.</summary>
        public const string DataFolderName = "MelleVel";

        /// <summary>Subfolder of <see cref="DataRoot"/> holding the source snapshots.</summary>
        public const string LibraryFolderName = "library";
        /// <summary>Subfolder of <see cref="DataRoot"/> reserved for active cursor material.</summary>
        public const string ActiveFolderName = "active";
        /// <summary>Subfolder of <see cref="DataRoot"/> holding the last-apply snapshot.</summary>
        public const string StateFolderName = "state";

        /// <summary>
        /// The minimum number of folders the data root must lie below its drive / share root.
        /// </summary>
        private const int MinSegments = 2;

        /// <summary>Creates the layout derived from the real <c>%LOCALAPPDATA%\MelleVel</c> root.</summary>
        /// <exception cref="InvalidOperationException">The user profile has no LocalApplicationData folder.</exception>
        public WindowsAppPaths() : this(DefaultDataRoot())
        {
        }

        /// <summary>
        /// Creates the layout derived from an explicit root. Exists so the layout rules (depth floor,
        /// comma / control-character rejection) are testable against a temp folder without touching the
        /// real profile.
        /// </summary>
        /// <param name="dataRoot">Absolute root directory for the app's local data.</param>
        /// <exception cref="ArgumentException"><paramref name="dataRoot"/> was null, empty, or malformed.</exception>
        public WindowsAppPaths(string dataRoot)
        {
            // The root goes through the same absolute-path rules as the exe paths, so it comes
            // back already normalized by GetFullPath.
            if (!LocalPath.TryGetFullyQualified(dataRoot, out var full, out var error))
            {
                throw new ArgumentException("Data root is not usable: " + error, nameof(dataRoot));
            }
            // A comma is never accepted in the data root; reject it at the one place every data path is
            // derived from.
            if (full.IndexOf(',') >= 0)
            {
                throw new ArgumentException("Data root must not contain a comma.", nameof(dataRoot));
            }
            var trimmed = TrimTrailingSeparators(full);
            // The depth is counted below the root, so "C:\A" (1) is rejected and "C:\A\B" (2) is
            // accepted.
            if (SegmentCount(trimmed) < MinSegments)
            {
                throw new ArgumentException(
                    "Data root must be at least " + MinSegments + " folders below the drive root.",
                    nameof(dataRoot));
            }
            // DoNotVerify returns the path even when the folder does not exist; an empty result
            // skips this check.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows,
                                                    Environment.SpecialFolderOption.DoNotVerify);
            // The check fails only when the data root equals the Windows folder or is one of its
            // parents, for example "C:\Windows\..", which normalizes to "C:\". A folder inside
            // Windows is not caught here.
            if (!string.IsNullOrEmpty(windows) && IsSameOrAncestor(trimmed, windows))
            {
                throw new ArgumentException("Data root must not contain the Windows folder.", nameof(dataRoot));
            }
            DataRoot = trimmed;
            LibraryDir = Path.Combine(DataRoot, LibraryFolderName);
            ActiveDir = Path.Combine(DataRoot, ActiveFolderName);
            StateDir = Path.Combine(DataRoot, StateFolderName);
        }

        /// <summary>The directory everything under <see cref="LibraryDir"/>, <see cref="ActiveDir"/> and <see cref="StateDir"/> lives under.</summary>
        public string DataRoot { get; }
        /// <summary>The folder holding the source snapshots.</summary>
        public string LibraryDir { get; }
        /// <summary>The folder reserved for active cursor material.</summary>
        public string ActiveDir { get; }
        /// <summary>The folder holding the last-apply snapshot.</summary>
        public string StateDir { get; }

        /// <summary>
        /// The default data root: <c>%LOCALAPPDATA%\MelleVel</c>.
        /// </summary>
        /// <exception cref="InvalidOperationException">The user profile has no LocalApplicationData folder.</exception>
        public static string DefaultDataRoot()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                     Environment.SpecialFolderOption.DoNotVerify);
            // DoNotVerify can still yield an empty string when the profile defines no such folder.
            if (string.IsNullOrEmpty(localApp))
            {
                throw new InvalidOperationException("The user profile has no LocalApplicationData folder.");
            }
            return Path.Combine(localApp, DataFolderName);
        }

        /// <summary>
        /// Number of non-empty path segments below the drive / share root.
        /// </summary>
        private static int SegmentCount(string fullPath)
        {
            var drive = Path.GetPathRoot(fullPath) ?? "";
            // GetPathRoot strips the "C:\" or "\\server\share" prefix, so share names do not count
            // as segments.
            var tail = fullPath.Substring(drive.Length);
            var segments = 0;
            foreach (var part in tail.Split('\\', '/'))
            {
                if (part.Length > 0) segments++;
            }
            return segments;
        }

        private static bool IsSameOrAncestor(string candidateAncestor, string path)
        {
            var ancestor = TrimTrailingSeparators(candidateAncestor).Replace('/', '\\');
            var candidate = TrimTrailingSeparators(path).Replace('/', '\\');
            return string.Equals(ancestor, candidate, StringComparison.OrdinalIgnoreCase)
                   || candidate.StartsWith(ancestor + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static string TrimTrailingSeparators(string path)
        {
            var drive = Path.GetPathRoot(path) ?? "";
            var trimmed = path;
            // Trimming stops at the root, so "C:\" keeps its backslash and does not become the
            // drive-relative "C:".
            while (trimmed.Length > drive.Length
                   && (trimmed.EndsWith("\\", StringComparison.Ordinal)
                       || trimmed.EndsWith("/", StringComparison.Ordinal)))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }
            return trimmed;
        }
    }
}

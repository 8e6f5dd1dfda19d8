using System;
using System.Diagnostics.CodeAnalysis;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

namespace MelleVel.Core.Library
{
    /// <summary>
    /// The library's on-disk naming rules, in one place so the directory scanner, the image writer and the
    /// manifest writer can never disagree about what a valid name is.
    /// </summary>
    internal static class LibraryPaths
    {
        /// <summary>The fixed child directory name under the library directory.</summary>
        public const string PairsDirectoryName = "pairs";

        /// <summary>The per-pair metadata file.</summary>
        public const string ManifestFileName = "manifest.json";

        /// <summary>Prefix of a trash directory name.</summary>
        public const string TrashPrefix = ".trash-";

        private const string ImageExtension = ".png";

        /// <summary>
        /// The valid pair id range: 1 through 9999999999.
        /// </summary>
        public static bool IsValidId(long id)
            => id >= 1 && id <= ApiLimits.MaxId;

        /// <summary>Full path of the pairs/ root under the canonicalized library directory.</summary>
        public static string PairsRoot(IAppPaths paths)
            => System.IO.Path.Combine(System.IO.Path.GetFullPath(paths.LibraryDir), PairsDirectoryName);

        /// <summary>
        /// Canonical directory for one validated id. Built from the integer, never from caller text, so a
        /// link id can only ever select `pairs/12345`; the result is re-checked against <paramref name="pairsRoot"/>
        /// anyway before it is returned.
        /// </summary>
        public static string PairDirectory(string pairsRoot, long id)
        {
            if (!IsValidId(id))
            {
                // The range matches the link parser's 10-digit id, so any id accepted from a link
                // gets a directory.
                throw new System.ArgumentOutOfRangeException(nameof(id), "Pair id must be between 1 and " + ApiLimits.MaxId + ".");
            }

            return LibraryPaths.EnsureInside(
                pairsRoot,
                System.IO.Path.Combine(pairsRoot, id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// `{cursor_type}-{sha256}.png` for one role and hash.
        /// </summary>
        public static string ImageFileName(CursorRole role, string sha256)
        {
            // Reject a cast value outside the enum before building a name from it.
            if (!Enum.IsDefined(typeof(CursorRole), role))
            {
                throw new System.ArgumentOutOfRangeException(nameof(role));
            }

            if (!Sha256Hex.IsValid(sha256))
            {
                throw new System.ArgumentException("sha256 must be 64 lower-case hex characters.", nameof(sha256));
            }

            return CursorRoles.ApiKey(role) + "-" + sha256 + ImageExtension;
        }

        /// <summary>Strict form of a pair directory name: 1..10 digits, no leading zero.</summary>
        public static bool TryParseDirectoryName(string name, out long id)
        {
            id = 0;

            // Reject first: short-circuits ||, so name[0] below cannot index empty or null. Rejects "00", "007"
            // and anything longer than 10 characters.
            if (string.IsNullOrEmpty(name) || name.Length > 10 || name[0] == '0')
            {
                return false;
            }

            // At most 10 digits, so the accumulator cannot overflow.
            long value = 0;
            foreach (char c in name)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }

                value = (value * 10) + (c - '0');
            }

            id = value;
            return true;
        }

        /// <summary>Only the `{role}-{sha256}.png` shape, nothing else the directory may contain.</summary>
        public static bool IsImageFileName(string fileName)
        {
            if (fileName == null || !fileName.EndsWith(ImageExtension, StringComparison.Ordinal))
            {
                return false;
            }

            string stem = fileName.Substring(0, fileName.Length - ImageExtension.Length);
            // The first '-' splits role from hash, so a role key that itself contained '-' would
            // not be recognised here.
            int separator = stem.IndexOf('-');
            if (separator <= 0)
            {
                return false;
            }

            return CursorRoles.TryFromApiKey(stem.Substring(0, separator), out _)
                && Sha256Hex.IsValid(stem.Substring(separator + 1));
        }

        /// <summary>
        /// Returns the full path of <paramref name="candidate"/>, but throws if it is not a child of
        /// <paramref name="root"/>. Path.GetFullPath is a lexical normalization only; it reads no
        /// directory and touches no reparse point, so a containment check cannot by itself defeat a
        /// concurrent directory swap.
        /// </summary>
        public static string EnsureInside(string root, string candidate)
        {
            string fullRoot = System.IO.Path.GetFullPath(root);
            string fullCandidate = System.IO.Path.GetFullPath(candidate);

            // The separator is appended so that a sibling like "pairs2" is not taken to be inside
            // "pairs".
            string rootWithSeparator = fullRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullRoot
                : fullRoot + System.IO.Path.DirectorySeparatorChar;

            // Ordinal comparison: there is no culture in a path.
            if (!fullCandidate.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Path escapes the library directory.");
            }

            return fullCandidate;
        }
    }
}

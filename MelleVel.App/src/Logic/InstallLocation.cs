namespace MelleVel.App.Logic
{
    using System;
    using MelleVel.Core;
    using MelleVel.Windows;

    /// <summary>
    /// Repair checks for the Home page.
    /// </summary>
    public static class InstallLocation
    {
        public const string ExeName = "MelleVel.exe";

        /// <summary>
        /// %LOCALAPPDATA%\Programs\MelleVel.
        /// </summary>
        public static string ExpectedDirectory(string localAppData)
        {
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                throw new ArgumentException(
                    "LocalAppData is empty.",
                    "localAppData");
            }

            // Trailing separators are stripped first, so "C:\Users\a\AppData\Local\" and the same
            // path without the slash give one result.
            return Normalize(localAppData) + @"\Programs\MelleVel";
        }

        /// <summary>
        /// True only when <paramref name="exePath"/> is exactly
        /// <c>%LOCALAPPDATA%\Programs\MelleVel\MelleVel.exe</c>,
        /// compared ordinally and case-insensitively. Anything that is
        /// not this file gets the install wording, because installing
        /// puts exactly this file there.
        /// </summary>
        public static bool IsInstalledCopy(string exePath, string localAppData)
        {
            if (string.IsNullOrWhiteSpace(exePath) ||
                string.IsNullOrWhiteSpace(localAppData))
            {
                return false;
            }

            string exe = Normalize(exePath);

            // A path with dot segments is not the installed copy, even when
            // it would resolve to it.
            if (exe.IndexOf(@"\..\", StringComparison.Ordinal) >= 0
                || exe.IndexOf(@"\.\", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            string expected = ExpectedDirectory(localAppData) + "\\" + ExeName;

            // No full-path resolution is done; short names or other aliases of the same file
            // compare unequal.
            return string.Equals(exe, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Repair is needed when Windows has no registration,
        /// does not recognize the exe, or points at a missing one.
        /// </summary>
        public static bool NeedsProtocolRepair(ProtocolStatus status)
        {
            if (status == null)
            {
                throw new ArgumentNullException("status");
            }

            return status.State != ProtocolRegistrationState.RegisteredForThisExe ||
                   status.NeedsRepair;
        }

        private static string Normalize(string path)
        {
            string s = path.Trim().Replace('/', '\\');
            // Stops at three characters so a drive root such as "C:\" keeps its slash.
            while (s.Length > 3 && s.EndsWith(@"\", StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - 1);
            }

            return s;
        }
    }
}

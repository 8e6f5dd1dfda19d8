using System;
using System.IO;

namespace MelleVel.Windows
{
    // The Windows text-size setting (Settings → Accessibility → Text size),
    // as a percentage. It is per-user and not session-scoped, so reading the
    // current user's hive is correct wherever this process is running.
    public static class WindowsTextScale
    {
        /// <summary>
        /// Read from the current user's hive, so the value follows whichever user this process runs
        /// as.
        /// </summary>
        public const string KeyPath = "Software\\Microsoft\\Accessibility";
        public const string ValueName = "TextScaleFactor";

        // Null when the value is absent, is not a number, or cannot be read.
        public static long? ReadPercent(IUserRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            try
            {
                var value = registry.ReadValue(KeyPath, ValueName);
                if (value == null) return null;
                // Only integer kinds count; a string or binary value of the same name is treated
                // as absent rather than parsed.
                if (value.Kind != RegValueKind.DWord && value.Kind != RegValueKind.QWord) return null;
                return value.Number;
            }
            catch (Exception ex)
                when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is System.Security.SecurityException || ex is NotSupportedException
                    || ex is ArgumentException)
            {
                return null;
            }
        }

        public static long? ReadPercent()
        {
            // Convenience overload bound to the live registry; tests pass their own IUserRegistry
            // instead.
            return ReadPercent(new WindowsUserRegistry());
        }
    }
}

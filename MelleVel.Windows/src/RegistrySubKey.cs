using System;

namespace MelleVel.Windows
{
    /// <summary>
    /// Validation for the relative (hive-based) sub-key paths this application reads and writes.
    /// </summary>
    internal static class RegistrySubKey
    {
        /// <summary>
        /// Longest sub-key path accepted. The cap only exists so a bad value fails here rather than deep
        /// inside the registry API.
        /// </summary>
        public const int MaxPathLength = 512;

        /// <summary>
        /// Minimum segment count for a recursive delete. A tree this shallow (e.g. "Software\X") could
        /// accidentally address an entire vendor hive, so recursive deletion refuses it and demands at
        /// least three segments (Software\VendorKey\AppKey).
        /// </summary>
        public const int MinDeleteTreeDepth = 3;

        /// <summary>
        /// Validates <paramref name="subKey"/> and returns it unchanged.
        /// <para>
        /// Rejects: null, empty (that would address the hive root itself), over-long, leading/trailing
        /// backslash, any empty or blank segment (a doubled backslash, or a whitespace-only component), and
        /// control characters. The caller composes paths with string literals, so these cases are
        /// always a programming error — failing loudly beats handing the registry a path it will reinterpret.
        /// </para>
        /// </summary>
        /// <param name="subKey">The candidate hive-relative sub-key path.</param>
        /// <param name="parameterName">The parameter name reported in the exception, when one is thrown.</param>
        /// <exception cref="ArgumentNullException"><paramref name="subKey"/> was null.</exception>
        /// <exception cref="ArgumentException">The path was empty, too long, malformed, or blank-segmented.</exception>
        public static string Validate(string subKey, string parameterName)
        {
            if (subKey == null) throw new ArgumentNullException(parameterName);
            if (subKey.Length == 0)
            {
                throw new ArgumentException("Sub-key path must not be empty (that would address the hive root).", parameterName);
            }
            if (subKey.Length > MaxPathLength)
            {
                throw new ArgumentException("Sub-key path is too long.", parameterName);
            }
            // Checking the first and last characters here means Split below never yields an empty
            // first or last segment for those cases.
            if (subKey[0] == '\\' || subKey[subKey.Length - 1] == '\\')
            {
                throw new ArgumentException("Sub-key path must be relative and must not end with a backslash.", parameterName);
            }
            var segments = subKey.Split('\\');
            foreach (var segment in segments)
            {
                // With both ends excluded, an empty segment can only come from a doubled
                // backslash, for example "A\\B".
                if (segment.Length == 0)
                {
                    throw new ArgumentException("Sub-key path contains an empty segment.", parameterName);
                }
                if (segment.Trim().Length == 0)
                {
                    throw new ArgumentException("Sub-key path contains a blank segment.", parameterName);
                }
            }
            foreach (var c in subKey)
            {
                // 0x7F (DEL) is rejected along with the C0 control range below the space
                // character.
                if (c < ' ' || c == 0x7F)
                {
                    throw new ArgumentException("Sub-key path contains a control character.", parameterName);
                }
            }
            return subKey;
        }

        /// <summary>Number of backslash-separated segments in <paramref name="validatedSubKey"/>.</summary>
        public static int Depth(string validatedSubKey) => validatedSubKey.Split('\\').Length;

        /// <summary>
        /// Validates a registry value name. Empty is valid (it denotes the key's (Default) value); a NUL
        /// character is not, because within the registry's name fields a NUL terminates the string.
        /// </summary>
        /// <param name="name">The candidate value name; empty denotes the key's (Default) value.</param>
        /// <param name="parameterName">The parameter name reported in the exception, when one is thrown.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> was null.</exception>
        /// <exception cref="ArgumentException">The value name was too long or carried a NUL character.</exception>
        public static string ValidateValueName(string name, string parameterName)
        {
            if (name == null) throw new ArgumentNullException(parameterName);
            // The registry caps value names at 16,383 characters, so anything longer is rejected
            // here.
            if (name.Length > 16383)
            {
                throw new ArgumentException("Value name is too long.", parameterName);
            }
            if (name.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("Value name contains a NUL character.", parameterName);
            }
            return name;
        }
    }
}

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// The registry locations and value names the cursor feature uses, kept in one place.
    /// </summary>
    public static class CursorRegistryPaths
    {
        /// <summary>Per-user current cursors key.</summary>
        public const string UserCursorsKey = @"Control Panel\Cursors";

        /// <summary>Per-user named cursor schemes.</summary>
        public const string UserSchemesKey = @"Control Panel\Cursors\Schemes";

        /// <summary>Machine cursor schemes key.</summary>
        public const string MachineSchemesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Control Panel\Cursors\Schemes";

        /// <summary>
        /// The literal name used for the machine default scheme.
        /// </summary>
        public const string MachineDefaultSchemeValue = "Windows Aero";

        /// <summary>Value under the user Cursors key naming the active sheet (the default value).</summary>
        public const string ActiveSchemeNameValue = "";

        /// <summary>Value under the user Cursors key: 0 none, 1 per-user, 2 machine.</summary>
        public const string SchemeSourceValue = "Scheme Source";

        /// <summary>Value under the user Cursors key holding the cursor base size.</summary>
        public const string CursorBaseSizeValue = "CursorBaseSize";

        /// <summary>The sheet name this feature owns.</summary>
        public const string OurSchemeName = "MelleVel";

        /// <summary>
        /// The literal name used for the Windows default scheme.
        /// </summary>
        public const string WindowsDefaultSchemeName = "Windows Default";

        /// <summary>
        /// These are the stored numbers for Scheme Source, matching the values listed in the
        /// SchemeSourceValue summary.
        /// </summary>
        public const long SchemeSourceNone = 0;
        public const long SchemeSourceUser = 1;
        public const long SchemeSourceSystem = 2;

        /// <summary>
        /// Registry names are matched case-insensitively, and a null name is treated as empty.
        /// </summary>
        internal static bool SameName(string a, string b)
        {
            // Because null and empty compare as equal, a null name matches ActiveSchemeNameValue,
            // which is the default value.
            return string.Equals(a ?? "", b ?? "", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static bool TryGetRole(string name, out CursorRole role)
        {
            // The first role in scheme order whose value name matches wins, and the comparison
            // ignores case.
            foreach (CursorRole candidate in CursorRoles.SchemeOrder)
            {
                if (SameName(CursorRoles.RegistryValueName(candidate), name))
                {
                    role = candidate;
                    return true;
                }
            }

            // On failure the role is the default enum value, which callers must not treat as a
            // real match.
            role = default(CursorRole);
            return false;
        }

        /// <summary>
        /// Whether <paramref name="name"/> may be written under <paramref name="subKey"/>. Keys are
        /// matched exactly, not by prefix.
        ///
        /// Under the user Cursors key, the default value, the scheme source, the base size and the
        /// role names are accepted; under the Schemes key, only <see cref="OurSchemeName"/>.
        /// </summary>
        internal static bool IsWritableTarget(string subKey, string name)
        {
            // Subkeys are compared as whole names, so a subkey of the Cursors key such as Schemes
            // falls through to its own branch and never matches here.
            if (SameName(subKey, UserCursorsKey))
            {
                CursorRole ignored;
                // A null or empty name passes as the default value, which holds the active sheet
                // name.
                return SameName(name, ActiveSchemeNameValue)
                       || SameName(name, SchemeSourceValue)
                       || SameName(name, CursorBaseSizeValue)
                       || TryGetRole(name, out ignored);
            }

            // Under Schemes only our own scheme may be written, so other users' schemes are never
            // overwritten.
            if (SameName(subKey, UserSchemesKey))
            {
                return SameName(name, OurSchemeName);
            }

            // Every other key, including the machine schemes key, is refused.
            return false;
        }
    }
}

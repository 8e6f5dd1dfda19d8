using System;
using System.Collections.Generic;
using System.Linq;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// A snapshot of the current-user cursor keys, read a single time so that the active sheet
    /// and every role assignment come from the same moment. Every value it returns is a copy.
    ///
    /// <para>
    /// Reading is lenient: a null row is skipped and a null name is stored as an empty name.
    /// </para>
    /// </summary>
    internal sealed class CursorKeyState
    {
        private readonly Dictionary<string, RegValue> _cursors;
        private readonly Dictionary<string, RegValue> _schemes;

        private CursorKeyState(Dictionary<string, RegValue> cursors, Dictionary<string, RegValue> schemes, bool schemesKeyExists)
        {
            _cursors = cursors;
            _schemes = schemes;
            SchemesKeyExists = schemesKeyExists;
        }

        /// <summary>Whether <c>Control Panel\Cursors\Schemes</c> itself exists, not just whether it has entries.</summary>
        public bool SchemesKeyExists { get; }

        /// <summary>Every scheme value under the user Schemes key.</summary>
        public IEnumerable<RegValue> SchemeValues => _schemes.Values;

        public static CursorKeyState Read(IUserRegistry registry)
        {
            // A missing registry is refused here rather than left to fail on the first read.
            if (registry == null) throw new ArgumentNullException("registry");

            Dictionary<string, RegValue> cursors = ToMap(registry.ReadValues(CursorRegistryPaths.UserCursorsKey));

            // The Schemes values are read only when the key exists, and the existence flag is kept
            // apart from the map, because an existing but empty key and a missing key give the
            // same empty map.
            bool schemesExist = registry.KeyExists(CursorRegistryPaths.UserSchemesKey);
            Dictionary<string, RegValue> schemes = schemesExist
                ? ToMap(registry.ReadValues(CursorRegistryPaths.UserSchemesKey))
                : new Dictionary<string, RegValue>(StringComparer.OrdinalIgnoreCase);

            return new CursorKeyState(cursors, schemes, schemesExist);
        }

        /// <summary>
        /// A copy of the value under the given key, or <c>null</c> when it is absent or the key is
        /// not one of the two cursor keys this snapshot covers.
        /// </summary>
        public RegValue Get(string subKey, string name)
        {
            // Any key other than the two covered falls through to a null map and so gives null,
            // never a lookup in the wrong map.
            Dictionary<string, RegValue> map =
                CursorRegistryPaths.SameName(subKey, CursorRegistryPaths.UserCursorsKey) ? _cursors :
                CursorRegistryPaths.SameName(subKey, CursorRegistryPaths.UserSchemesKey) ? _schemes :
                null;

            RegValue value;
            // A null name looks up the empty name, which is how ToMap stored values that have a
            // null name.
            if (map == null || !map.TryGetValue(name ?? "", out value)) return null;
            // The stored value is cloned on the way out, so a caller cannot change the snapshot.
            return RegValues.Clone(value);
        }

        /// <summary>The value Windows will use for a role, looked up case-insensitively.</summary>
        public RegValue Role(CursorRole role)
        {
            return Get(CursorRegistryPaths.UserCursorsKey, CursorRoles.RegistryValueName(role));
        }

        public string RoleText(CursorRole role)
        {
            return RegValues.TextOf(Role(role));
        }

        /// <summary>
        /// The text of the default value under the user Cursors key, which names the active sheet.
        /// </summary>
        public string ActiveSchemeName
        {
            get { return RegValues.TextOf(Get(CursorRegistryPaths.UserCursorsKey, CursorRegistryPaths.ActiveSchemeNameValue)); }
        }

        /// <summary>
        /// What is stored under the scheme name we own, or <c>null</c> when there is nothing there.
        /// </summary>
        public RegValue OurSchemeEntry
        {
            get { return Get(CursorRegistryPaths.UserSchemesKey, CursorRegistryPaths.OurSchemeName); }
        }

        /// <summary>
        /// Whether <paramref name="name"/> refers to a scheme other than our own that exists under
        /// the user Schemes key. A null or empty name is not one.
        /// </summary>
        public bool HasOtherUserScheme(string name)
        {
            // Our own scheme name is left out in any letter case, since keys are matched
            // case-insensitively.
            return !string.IsNullOrEmpty(name)
                   && !CursorRegistryPaths.SameName(name, CursorRegistryPaths.OurSchemeName)
                   && _schemes.ContainsKey(name);
        }

        /// <summary>
        /// Every non-empty role assignment in scheme order, followed by every part of every
        /// scheme value.
        /// </summary>
        public IEnumerable<string> ReferencedTexts()
        {
            // Role assignments come first, in scheme order, and empty ones are skipped; scheme
            // parts are yielded as SchemeString.Parts returns them.
            foreach (CursorRole role in CursorRoles.SchemeOrder)
            {
                string text = RoleText(role);
                if (!string.IsNullOrEmpty(text)) yield return text;
            }

            foreach (string text in _schemes.Values.SelectMany(v => SchemeString.Parts(RegValues.TextOf(v))))
            {
                yield return text;
            }
        }

        private static Dictionary<string, RegValue> ToMap(IReadOnlyList<RegValue> values)
        {
            // Keys are case-insensitive to match registry value names, and a missing list gives an
            // empty map.
            var map = new Dictionary<string, RegValue>(StringComparer.OrdinalIgnoreCase);
            if (values == null) return map;

            foreach (RegValue value in values)
            {
                // A null row is skipped.
                if (value == null) continue;

                // A later row with the same name, in any case, replaces the earlier one, so the
                // last duplicate wins.
                map[value.Name ?? ""] = RegValues.Clone(value);
            }
            return map;
        }
    }
}

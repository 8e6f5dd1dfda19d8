using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MelleVel.Windows
{
    /// <summary>
    /// Per-user (<c>HKCU</c>) registry access, implemented over the .NET registry API
    /// (<see cref="RegistryKey"/>; Microsoft.Win32.RegistryKey).
    /// Nothing here writes under <c>HKLM</c>, so every operation works in a standard
    /// (non-elevated) user context.
    /// </summary>
    /// <remarks>
    /// Validation here is confined to what can never be legitimate path data: empty / blank segments,
    /// control characters, over-length input, and a recursive-delete floor. Spaces and hyphens inside a
    /// segment pass through intact. It is a structural contract check, not a content filter.
    /// </remarks>
    public sealed class WindowsUserRegistry : IUserRegistry
    {
        public bool KeyExists(string subKey)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            using (var key = root.OpenSubKey(subKey, writable: false))
            {
                return key != null;
            }
        }

        public IReadOnlyList<RegValue> ReadValues(string subKey)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            using (var key = root.OpenSubKey(subKey, writable: false))
                return key == null ? Array.Empty<RegValue>() : RegistryValueReader.ReadAll(key);
        }

        public RegValue ReadValue(string subKey, string name)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            RegistrySubKey.ValidateValueName(name, nameof(name));
            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            using (var key = root.OpenSubKey(subKey, writable: false))
                return key == null ? null : RegistryValueReader.ReadOne(key, name);
        }

        public void SetValue(string subKey, RegValue value)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            if (value == null) throw new ArgumentNullException(nameof(value));
            var name = RegistrySubKey.ValidateValueName(value.Name ?? "", nameof(value));
            var data = RegistryValueConverter.ToRegistry(value, out var kind);

            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            using (var key = root.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null)
                {
                    throw new System.IO.IOException("Could not create or open HKCU\\" + subKey + " for writing.");
                }
                // The explicit kind keeps an int from being stored as anything other than the
                // DWORD chosen by the converter.
                key.SetValue(name, data, kind);
            }
        }

        public void DeleteValue(string subKey, string name)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            RegistrySubKey.ValidateValueName(name, nameof(name));
            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            using (var key = root.OpenSubKey(subKey, writable: true))
            {
                if (key == null) return; // nothing to delete
                key.DeleteValue(name, throwOnMissingValue: false);
            }
        }

        public void DeleteKeyTree(string subKey)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            // The depth floor is checked after Validate, so the segment count can trust that no
            // segment is empty. "Software\Classes" (depth 2) is refused; the protocol's KeyPath
            // (depth 3) is allowed.
            if (RegistrySubKey.Depth(subKey) < RegistrySubKey.MinDeleteTreeDepth)
            {
                throw new ArgumentException(
                    "Refusing to delete a registry tree less than " + RegistrySubKey.MinDeleteTreeDepth
                    + " levels deep: HKCU\\" + subKey, nameof(subKey));
            }

            using (var root = RegistryValueReader.OpenHive(RegistryHive.CurrentUser))
            {
                // throwOnMissingSubKey=false: "already gone" is the idempotent success case.
                root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
            }
        }
    }
}

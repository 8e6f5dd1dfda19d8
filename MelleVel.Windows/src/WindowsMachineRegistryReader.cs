/*
 * Reads HKLM values through the 64-bit view and never writes. Each call validates its arguments,
 * opens the hive and sub-key read-only, and disposes both before returning. A missing sub-key
 * gives an empty list or null instead of an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MelleVel.Core;

namespace MelleVel.Windows
{
    /// <summary>
    /// Read-only access to <c>HKLM</c> through the public Microsoft.Win32.RegistryKey API
    /// (OpenSubKey, GetValueNames, GetValueKind and GetValue).
    /// </summary>
    public sealed class WindowsMachineRegistryReader : IMachineRegistryReader
    {
        /// <summary>
        /// Values of kinds the converter does not handle are skipped, so the list can be shorter
        /// than the key's value count.
        /// </summary>
        public IReadOnlyList<RegValue> ReadValues(string subKey)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            using (var hive = RegistryValueReader.OpenHive(RegistryHive.LocalMachine))
            using (var key = hive.OpenSubKey(subKey, writable: false))
                return key == null ? Array.Empty<RegValue>() : RegistryValueReader.ReadAll(key);
        }

        /// <summary>
        /// Returns null for an absent value, but a present value of an unhandled kind throws
        /// NotSupportedException.
        /// </summary>
        public RegValue ReadValue(string subKey, string name)
        {
            RegistrySubKey.Validate(subKey, nameof(subKey));
            RegistrySubKey.ValidateValueName(name, nameof(name));
            using (var hive = RegistryValueReader.OpenHive(RegistryHive.LocalMachine))
            using (var key = hive.OpenSubKey(subKey, writable: false))
                return key == null ? null : RegistryValueReader.ReadOne(key, name);
        }
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MelleVel.Windows
{
    /// <summary>
    /// Shared native reads for the current user and the local machine.
    /// </summary>
    internal static class RegistryValueReader
    {
        public static RegistryKey OpenHive(RegistryHive hive)
        {
            // Always use the 64-bit view, even when this process is 32-bit.
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        }

        /// <summary>
        /// Reads every convertible value of <paramref name="key"/>. Values whose kind this application does
        /// not handle are skipped.
        /// </summary>
        public static IReadOnlyList<RegValue> ReadAll(RegistryKey key)
        {
            var values = new List<RegValue>();
            foreach (var name in key.GetValueNames())
            {
                // A value that cannot be converted is dropped from the list here; ReadOne throws
                // for the same case instead.
                if (TryRead(key, name ?? "", out var value, out var unsupported) && value != null)
                    values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Reads one named value, or null when it is absent. A present value this application cannot model
        /// (e.g. REG_LINK) raises <see cref="NotSupportedException"/> rather than being hidden as "absent".
        /// </summary>
        public static RegValue ReadOne(RegistryKey key, string name)
        {
            // When TryRead returns false without setting unsupported, the value is simply absent.
            if (TryRead(key, name, out var value, out var unsupported)) return value;
            if (unsupported) throw new NotSupportedException(
                "Registry value '" + name + "' has a kind this application does not handle.");
            return null;
        }

        private static bool TryRead(RegistryKey key, string name, out RegValue value, out bool unsupported)
        {
            value = null;
            unsupported = false;
            RegistryValueKind kind;
            object data;
            try
            {
                // The kind is read before the data, so a value that is replaced between the two
                // calls can pair one kind with other data; TryFromRegistry rejects such a
                // mismatch.
                kind = key.GetValueKind(name);
                // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ text raw, so it round-trips
                // unchanged when written back.
                data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception ex) when (ex is System.IO.IOException)
            {
                // The value vanished between the enumeration and the read (deleted, or its key removed).
                // Reported as absent — never fabricated into an empty value.
                return false;
            }
            // A value that is missing by name leaves both flags false, and ReadOne then returns
            // null.
            if (data == null) return false;
            if (RegistryValueConverter.TryFromRegistry(name, kind, data, out value)) return true;
            unsupported = true;
            return false;
        }
    }
}

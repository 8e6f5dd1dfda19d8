using System;
using Microsoft.Win32;

namespace MelleVel.Windows
{
    /// <summary>
    /// Conversion between portable <see cref="RegValue"/> values and the native registry's
    /// (Microsoft.Win32) value-data representation.
    /// </summary>
    internal static class RegistryValueConverter
    {
        /// <summary>
        /// Converts native value data into a <see cref="RegValue"/> when the native data has the shape its
        /// <paramref name="kind"/> promises. Returns <c>false</c> for a kind this application does not handle
        /// at all, and for native data whose CLR shape does not match its kind.
        /// </summary>
        public static bool TryFromRegistry(string name, RegistryValueKind kind, object data, out RegValue value)
        {
            value = null;
            // A null from GetValue means the value is absent, so it is never converted into an
            // empty value of any kind.
            if (data == null) return false;

            switch (kind)
            {
                case RegistryValueKind.String:
                    if (!(data is string s)) return false;
                    value = new RegValue { Name = name, Kind = RegValueKind.String, Text = s };
                    return true;
                case RegistryValueKind.ExpandString:
                    if (!(data is string e)) return false;
                    value = new RegValue { Name = name, Kind = RegValueKind.ExpandString, Text = e };
                    return true;
                case RegistryValueKind.DWord:
                    // Microsoft.Win32 returns a DWORD as a signed int, so values from 0x80000000
                    // upward arrive as negative numbers. The cast to uint restores them, for
                    // example -1 becomes 4294967295.
                    if (!(data is int dword)) return false;
                    value = new RegValue { Name = name, Kind = RegValueKind.DWord, Number = (uint)dword };
                    return true;
                case RegistryValueKind.QWord:
                    if (!(data is long qword)) return false;
                    value = new RegValue { Name = name, Kind = RegValueKind.QWord, Number = qword };
                    return true;
                case RegistryValueKind.Binary:
                    if (!(data is byte[] bytes)) return false;
                    // The byte array and the string array are copied so the RegValue shares no
                    // buffer with the native data.
                    value = new RegValue { Name = name, Kind = RegValueKind.Binary, Bytes = (byte[])bytes.Clone() };
                    return true;
                case RegistryValueKind.MultiString:
                    if (!(data is string[] lines)) return false;
                    value = new RegValue { Name = name, Kind = RegValueKind.MultiString, Lines = (string[])lines.Clone() };
                    return true;
                default:
                    // Unsupported kinds are never converted.
                    return false;
            }
        }

        /// <summary>
        /// Converts a <see cref="RegValue"/> into native registry data plus the exact native kind to store
        /// it under.
        /// </summary>
        public static object ToRegistry(RegValue value, out RegistryValueKind kind)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            switch (value.Kind)
            {
                case RegValueKind.String:
                    kind = RegistryValueKind.String;
                    return CheckedText(value.Text ?? "", value.Name);
                case RegValueKind.ExpandString:
                    kind = RegistryValueKind.ExpandString;
                    return CheckedText(value.Text ?? "", value.Name);
                case RegValueKind.DWord:
                {
                    // DWORD is an unsigned 32-bit number. Accept the signed int32 range and, for
                    // round-tripping values read from the registry, the unsigned upper half; reject anything
                    // wider rather than silently truncating it. A missing number is stored as 0.
                    var dword = value.Number ?? 0;
                    // The accepted range is [-2147483648, 4294967295]. A negative value keeps its
                    // bit pattern, so -1 is stored as 0xFFFFFFFF, and 4294967295 is stored the
                    // same way.
                    if (dword < int.MinValue || dword > uint.MaxValue)
                    {
                        throw new ArgumentException(
                            "REG_DWORD value '" + value.Name + "' is out of range: " + dword,
                            nameof(value));
                    }
                    kind = RegistryValueKind.DWord;
                    // The mask keeps the low 32 bits, and the double cast turns them into the
                    // signed int that SetValue expects for DWord.
                    return (int)(uint)(dword & 0xFFFFFFFFL);
                }
                case RegValueKind.QWord:
                    kind = RegistryValueKind.QWord;
                    // QWORD needs no range check because Number is already 64-bit.
                    return value.Number ?? 0;
                case RegValueKind.Binary:
                    kind = RegistryValueKind.Binary;
                    return value.Bytes != null ? (byte[])value.Bytes.Clone() : Array.Empty<byte>();
                case RegValueKind.MultiString:
                {
                    var lines = value.Lines != null ? (string[])value.Lines.Clone() : Array.Empty<string>();
                    foreach (var line in lines)
                    {
                        // A null line is not representable: Microsoft.Win32 would throw an unrelated
                        // exception deep inside SetValue, so the converter fails here clearly.
                        if (line == null)
                        {
                            throw new ArgumentException(
                                "REG_MULTI_SZ value '" + value.Name + "' contains a null line.", nameof(value));
                        }
                        CheckedText(line, value.Name);
                    }
                    kind = RegistryValueKind.MultiString;
                    return lines;
                }
                default:
                    throw new ArgumentException("Unsupported registry value kind " + (int)value.Kind + ".", nameof(value));
            }
        }

        /// <summary>Validates text headed for a REG_SZ / REG_EXPAND_SZ / REG_MULTI_SZ value.</summary>
        /// <exception cref="ArgumentException">The text carried a NUL character, which would silently truncate it.</exception>
        private static string CheckedText(string text, string name)
        {
            if (text.IndexOf('\0') >= 0)
            {
                // A NUL inside a string value would silently truncate it on the native side.
                throw new ArgumentException(
                    "Registry text for '" + name + "' contains a NUL character.", nameof(text));
            }
            return text;
        }
    }
}

/*
 * Compares and copies RegValue instances by kind and content, ignoring value names. DataEquals
 * dispatches on kind and treats a missing field as its empty form: a null Text equals "", a null
 * Number equals 0, and null arrays equal empty ones. BytesEqual and LinesEqual apply that rule to
 * arrays. Clone returns a copy with fresh arrays, and TextOf builds on IsText to read only string
 * kinds.
 */
using System;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Registry value comparison and copying. Equality is by <i>data</i> — kind and content, never
    /// value name.
    /// </summary>
    internal static class RegValues
    {
        public static bool DataEquals(RegValue a, RegValue b)
        {
            if (a == null || b == null)
            {
                // Two nulls are equal; a null against a value is not.
                return a == null && b == null;
            }
            if (a.Kind != b.Kind)
            {
                return false;
            }
            switch (a.Kind)
            {
                case RegValueKind.String:
                case RegValueKind.ExpandString:
                    return string.Equals(a.Text ?? "", b.Text ?? "", StringComparison.Ordinal);
                case RegValueKind.DWord:
                case RegValueKind.QWord:
                    // A missing Number counts as 0 on both sides, so null against 0 compares
                    // equal.
                    return a.Number.GetValueOrDefault() == b.Number.GetValueOrDefault();
                case RegValueKind.Binary:
                    return BytesEqual(a.Bytes, b.Bytes);
                case RegValueKind.MultiString:
                    return LinesEqual(a.Lines, b.Lines);
                default:
                    // A kind outside the six compares unequal, even against itself.
                    return false;
            }
        }

        /// <summary>An independent copy, optionally under a different value name.</summary>
        public static RegValue Clone(RegValue value, string name = null)
        {
            // Both arrays are cloned, so edits to the copy's Bytes or Lines cannot reach the
            // original. A null name keeps the source name, and a null source name becomes empty.
            return new RegValue
            {
                Name = name ?? value.Name ?? "",
                Kind = value.Kind,
                Text = value.Text,
                Number = value.Number,
                Bytes = value.Bytes == null ? null : (byte[])value.Bytes.Clone(),
                Lines = value.Lines == null ? null : (string[])value.Lines.Clone(),
            };
        }

        public static bool IsText(RegValue value)
        {
            return value != null && (value.Kind == RegValueKind.String || value.Kind == RegValueKind.ExpandString);
        }

        /// <summary>The text of a string value, or null for anything else.</summary>
        public static string TextOf(RegValue value)
        {
            // A string kind with null Text yields "", so a text value never returns null here and
            // null always means a non-text value.
            return IsText(value) ? (value.Text ?? "") : null;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            a = a ?? new byte[0];
            b = b ?? new byte[0];
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool LinesEqual(string[] a, string[] b)
        {
            a = a ?? new string[0];
            b = b ?? new string[0];
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                // Lines compare ordinally, case and culture included, position by position.
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// The ordered, comma-separated Windows cursor-scheme value: one position per role in
    /// <see cref="CursorRoles.SchemeOrder"/>, with empty slots for non-managed roles.
    /// </summary>
    internal static class SchemeString
    {
        public const char Separator = ',';

        /// <summary>The longest scheme value accepted.</summary>
        public const int MaxLength = 16384;

        /// <summary>
        /// Joins the slots in scheme order. A missing slot is empty, and a slot with a comma in
        /// it is refused rather than silently shifting every slot after it.
        /// </summary>
        public static string Join(IReadOnlyDictionary<CursorRole, string> slots)
        {
            if (slots == null)
            {
                throw new ArgumentNullException(nameof(slots));
            }
            // The output always has SchemeOrder.Count - 1 separators, so each role keeps its fixed
            // position even when slots are empty.
            var builder = new StringBuilder();
            for (int i = 0; i < CursorRoles.SchemeOrder.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(Separator);
                }
                string slot;
                if (slots.TryGetValue(CursorRoles.SchemeOrder[i], out slot) && slot != null)
                {
                    if (slot.IndexOf(Separator) >= 0)
                    {
                        throw new ArgumentException("A scheme slot cannot contain a comma.", nameof(slots));
                    }
                    builder.Append(slot);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Splits a scheme value into its slots, trimmed. Once a part starts with <c>@</c> (an indirect
        /// reference), that slot and every slot after it come back empty.
        /// </summary>
        public static IReadOnlyDictionary<CursorRole, string> Split(string schemeText)
        {
            var slots = new Dictionary<CursorRole, string>();
            // Parts beyond SchemeOrder are ignored, and missing trailing parts give empty slots,
            // so every role is always present in the result.
            var parts = (schemeText ?? "").Split(Separator);
            bool indirect = false;
            for (int i = 0; i < CursorRoles.SchemeOrder.Count; i++)
            {
                var slot = "";
                if (!indirect && i < parts.Length)
                {
                    slot = parts[i].Trim();
                    // An '@' part is an indirect reference. Since its parts cannot be placed in
                    // order, that slot and every later one are left empty.
                    if (slot.StartsWith("@", StringComparison.Ordinal))
                    {
                        indirect = true;
                        slot = "";
                    }
                }
                slots[CursorRoles.SchemeOrder[i]] = slot;
            }
            return slots;
        }

        /// <summary>
        /// The non-empty parts of a scheme value, trimmed, wherever they sit.
        /// </summary>
        public static IEnumerable<string> Parts(string schemeText)
        {
            // Unlike Split, this ignores positions and '@', so it suits any-part checks such as
            // whether a path appears anywhere in the value.
            if (string.IsNullOrEmpty(schemeText))
            {
                yield break;
            }
            foreach (var raw in schemeText.Split(Separator))
            {
                var part = raw.Trim();
                if (part.Length > 0)
                {
                    yield return part;
                }
            }
        }
    }
}

/*
 * Serialises one registry value to and from a small JSON object. Its "kind" property names the
 * registry type, and its single content property ("text", "number", "base64" or "lines") depends
 * on that kind. Write emits the object for a known kind and throws for any other. TryRead rebuilds
 * a RegValue from such an object, taking the value name from its caller rather than from the JSON.
 * KindName and TryParseKind are the two directions of one six-entry name table, so a kind added to
 * one must be added to the other for written values to read back.
 */
using System;
using System.Text;
using System.Text.Json;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// The JSON shape of one registry value inside a history entry's <c>before</c> map. Kept apart
    /// from the entry schema so the journal and anything else that records a prior value share one
    /// shape, and so the reader makes one decision: an unrecognised value makes the <i>entry</i>
    /// unreadable — it never substitutes an empty string for something it could not understand,
    /// because restoring an empty string would be a destructive action under the guise of a restore.
    /// </summary>
    internal static class RegValueJson
    {
        /// <summary>The longest text a string value may carry.</summary>
        public const int MaxTextLength = 32767;

        /// <summary>The longest raw binary value.</summary>
        public const int MaxBinaryBytes = 65536;

        /// <summary>The most lines a <see cref="RegValueKind.MultiString"/> value will carry.</summary>
        public const int MaxLines = 1024;

        /// <summary>One registry value as a JSON object with a stable, readable shape.</summary>
        public static void Write(Utf8JsonWriter writer, RegValue value)
        {
            writer.WriteStartObject();
            // The tag comes from KindName, which throws for any kind outside the six handled in
            // the switch below.
            writer.WriteString("kind", KindName(value.Kind));
            switch (value.Kind)
            {
                case RegValueKind.String:
                case RegValueKind.ExpandString:
                    // Null fields are written as an empty string, zero, empty base64 or an empty
                    // array, so every object carries the content property that TryRead requires
                    // for its kind.
                    writer.WriteString("text", value.Text ?? "");
                    break;
                case RegValueKind.DWord:
                case RegValueKind.QWord:
                    writer.WriteNumber("number", value.Number ?? 0L);
                    break;
                case RegValueKind.Binary:
                    writer.WriteString("base64", Convert.ToBase64String(value.Bytes ?? new byte[0]));
                    break;
                case RegValueKind.MultiString:
                    writer.WriteStartArray("lines");
                    foreach (var line in value.Lines ?? new string[0])
                    {
                        writer.WriteStringValue(line ?? "");
                    }
                    writer.WriteEndArray();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value),
                        "Unsupported registry value kind " + value.Kind + ".");
            }
            writer.WriteEndObject();
        }

        /// <summary>Reads one registry value; false as soon as anything is out of the expected shape.</summary>
        public static bool TryRead(JsonElement element, string name, out RegValue value, out string error)
        {
            // value stays null on every failure path. error holds a short reason on failure and an
            // empty string on success.
            value = null;

            if (element.ValueKind != JsonValueKind.Object)
            {
                error = "registry value is not an object";
                return false;
            }

            RegValueKind kind;
            // TryParseKind matches ordinally and case-sensitively, so a tag such as "SZ" or
            // "Dword" is rejected as an unknown kind.
            if (!TryParseKind(Api.JsonRead.GetString(element, "kind"), out kind))
            {
                error = "unknown registry value kind";
                return false;
            }

            // The value name is the name argument, the key under which the caller found this
            // object, not anything stored in the JSON.
            var result = new RegValue { Name = name, Kind = kind };
            switch (kind)
            {
                case RegValueKind.String:
                case RegValueKind.ExpandString:
                    var text = Api.JsonRead.GetString(element, "text");
                    if (text == null || text.Length > MaxTextLength)
                    {
                        error = "text is missing or too long";
                        return false;
                    }
                    result.Text = text;
                    break;
                case RegValueKind.DWord:
                {
                    long number;
                    // DWORD numbers must lie in 0..0xFFFFFFFF, so a negative number or 4294967296
                    // fails even though both would fit in the long that holds them.
                    if (!Api.JsonRead.TryGetIntegerInRange(element, "number", 0, 0xFFFFFFFFL, out number))
                    {
                        error = "number is missing or not a DWORD";
                        return false;
                    }
                    result.Number = number;
                    break;
                }
                case RegValueKind.QWord:
                {
                    long number;
                    // QWORD has no range check here beyond whatever TryGetInteger itself enforces
                    // for an integer.
                    if (!Api.JsonRead.TryGetInteger(element, "number", out number))
                    {
                        error = "number is missing or not an integer";
                        return false;
                    }
                    result.Number = number;
                    break;
                }
                case RegValueKind.Binary:
                {
                    byte[] bytes;
                    if (!TryReadBase64(element, out bytes))
                    {
                        error = "base64 is missing, invalid or too long";
                        return false;
                    }
                    result.Bytes = bytes;
                    break;
                }
                // Only MultiString can reach this branch: TryParseKind yields just six kinds, and
                // the other five are matched by the cases above.
                default:
                {
                    string[] lines;
                    if (!TryReadLines(element, out lines))
                    {
                        error = "lines is missing, invalid or too long";
                        return false;
                    }
                    result.Lines = lines;
                    break;
                }
            }

            value = result;
            error = "";
            return true;
        }

        private static string KindName(RegValueKind kind)
        {
            switch (kind)
            {
                case RegValueKind.String: return "sz";
                case RegValueKind.ExpandString: return "expand_sz";
                case RegValueKind.DWord: return "dword";
                case RegValueKind.MultiString: return "multi_sz";
                case RegValueKind.QWord: return "qword";
                case RegValueKind.Binary: return "binary";
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind),
                        "Unsupported registry value kind " + kind + ".");
            }
        }

        private static bool TryParseKind(string name, out RegValueKind kind)
        {
            switch (name)
            {
                case "sz": kind = RegValueKind.String; return true;
                case "expand_sz": kind = RegValueKind.ExpandString; return true;
                case "binary": kind = RegValueKind.Binary; return true;
                case "dword": kind = RegValueKind.DWord; return true;
                case "multi_sz": kind = RegValueKind.MultiString; return true;
                case "qword": kind = RegValueKind.QWord; return true;
                default:
                    kind = default(RegValueKind);
                    return false;
            }
        }

        private static bool TryReadBase64(JsonElement element, out byte[] bytes)
        {
            bytes = null;
            var text = Api.JsonRead.GetString(element, "base64");
            // Text longer than 87385 characters is refused before any decoding is attempted.
            // Malformed base64 raises FormatException, which is turned into false below.
            if (text == null || text.Length > 87385)
            {
                return false;
            }
            try
            {
                bytes = Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static bool TryReadLines(JsonElement element, out string[] lines)
        {
            lines = null;
            JsonElement array;
            // A missing "lines" property, or one that is not an array, fails. An empty array
            // succeeds with an empty line list.
            if (!element.TryGetProperty("lines", out array) || array.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            var collected = new System.Collections.Generic.List<string>();
            foreach (var item in array.EnumerateArray())
            {
                // The count check fires only when another item arrives after MaxLines are
                // collected, so 1024 lines pass and a 1025th fails. Any non-string item, such as
                // null or a number, fails the whole value.
                if (item.ValueKind != JsonValueKind.String || collected.Count >= MaxLines)
                {
                    return false;
                }
                var line = Api.JsonRead.GetStringValue(item);
                // Each line has the same length cap as a single text value.
                if (line == null || line.Length > MaxTextLength)
                {
                    return false;
                }
                collected.Add(line);
            }
            lines = collected.ToArray();
            return true;
        }
    }
}

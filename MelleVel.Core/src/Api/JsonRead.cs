using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// Bounded JSON reading shared by the API parsers and the local stores. Nothing here throws
    /// on bad input: a missing, wrong-kind or unreadable value is false, null or empty.
    /// </summary>
    public static class JsonRead
    {
        private static readonly JsonDocumentOptions Options = new JsonDocumentOptions
        {
            MaxDepth = ApiLimits.MaxJsonDepth,
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
        };

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Parses a UTF-8 document of at most <paramref name="maxBytes"/> whose root is an object.
        /// On success the caller owns (and disposes) the document.
        /// </summary>
        public static bool TryParseDocument(byte[] utf8Json, int maxBytes,
            [NotNullWhen(true)] out JsonDocument? document, out string error)
        {
            document = null;
            if (utf8Json == null || utf8Json.Length == 0)
            {
                error = "JSON document is empty";
                return false;
            }
            if (utf8Json.Length > maxBytes)
            {
                error = "JSON document is larger than " + maxBytes + " bytes";
                return false;
            }
            JsonDocument parsed;
            try
            {
                // The parser leaves string contents unchecked and GetString would throw later, so
                // the whole text is checked as UTF-8 first.
                StrictUtf8.GetCharCount(utf8Json);
                // A byte order mark, as some editors write one, is not part of the JSON text.
                int start = utf8Json.Length >= 3 && utf8Json[0] == 0xEF && utf8Json[1] == 0xBB && utf8Json[2] == 0xBF ? 3 : 0;
                parsed = JsonDocument.Parse(new ReadOnlyMemory<byte>(utf8Json, start, utf8Json.Length - start), Options);
            }
            catch (DecoderFallbackException)
            {
                error = "JSON document is not valid UTF-8";
                return false;
            }
            catch (JsonException ex)
            {
                error = "malformed JSON: " + ex.Message;
                return false;
            }
            // Callers read properties of the root without a guard, so any other root is refused here.
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                parsed.Dispose();
                error = "JSON root is not an object";
                return false;
            }
            document = parsed;
            error = "";
            return true;
        }

        /// <summary>Maps the member an API document carries; false with an error text.</summary>
        internal delegate bool MemberMapper<T>(JsonElement member, out T? value, out string error) where T : class;

        /// <summary>
        /// Reads an API document <c>{"schema":n,"name":…}</c> of at most <see cref="ApiLimits.MaxJsonBytes"/>:
        /// a positive schema and the member <paramref name="name"/> of <paramref name="kind"/>, which
        /// <paramref name="map"/> turns into the value. An InvalidOperationException of a JSON accessor
        /// (a property name with a broken surrogate escape) becomes an error, as in <see cref="TrailPresetParser"/>.
        /// </summary>
        internal static bool TryMapDocument<T>(byte[] utf8Json, string name, JsonValueKind kind,
            MemberMapper<T> map, [NotNullWhen(true)] out T? value, out string error) where T : class
        {
            value = null;
            if (!TryParseDocument(utf8Json, ApiLimits.MaxJsonBytes, out JsonDocument? document, out error))
                return false;
            using (document)
            {
                JsonElement root = document.RootElement;
                if (!TryGetIntegerInRange(root, "schema", 1, int.MaxValue, out _))
                {
                    error = "'schema' must be a positive integer";
                    return false;
                }
                if (!root.TryGetProperty(name, out JsonElement member) || member.ValueKind != kind)
                {
                    error = "'" + name + "' " + (kind == JsonValueKind.Array ? "array" : "object") + " is missing";
                    return false;
                }
                try
                {
                    return map(member, out value, out error);
                }
                catch (InvalidOperationException ex)
                {
                    value = null;
                    error = "unexpected JSON content: " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>An integral JSON number that fits a long; 1.5 and 1e3 are refused.</summary>
        public static bool TryGetInteger(JsonElement obj, string name, out long value)
        {
            value = 0;
            return obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out JsonElement element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt64(out value);
        }

        /// <summary><see cref="TryGetInteger"/> within <paramref name="min"/>..<paramref name="max"/>.</summary>
        public static bool TryGetIntegerInRange(JsonElement obj, string name, long min, long max, out long value)
        {
            if (TryGetInteger(obj, name, out value) && value >= min && value <= max)
                return true;
            value = 0;
            return false;
        }

        /// <summary>The named member when it is an object.</summary>
        public static bool TryGetObject(JsonElement obj, string name, out JsonElement value)
        {
            if (obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out value)
                && value.ValueKind == JsonValueKind.Object)
                return true;
            value = default;
            return false;
        }

        /// <summary>The raw string (not trimmed, not capped), or null when missing or not a string.</summary>
        public static string? GetString(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement element))
                return null;
            return GetStringValue(element);
        }

        /// <summary>The element's string, or null when it is not a string or has no string form.</summary>
        public static string? GetStringValue(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.String)
                return null;
            try
            {
                return element.GetString();
            }
            catch (InvalidOperationException)
            {
                // A broken surrogate escape such as a lone \ud800.
                return null;
            }
        }

        /// <summary>
        /// Display text: never null. Control and invisible characters are dropped, whitespace runs
        /// become one space (line breaks are kept only when <paramref name="multiline"/>), the ends
        /// are trimmed, and the result is cut to <paramref name="maxLength"/> without splitting a
        /// surrogate pair.
        /// </summary>
        public static string GetDisplayText(JsonElement obj, string name, int maxLength, bool multiline)
        {
            string? raw = GetString(obj, name);
            if (string.IsNullOrEmpty(raw) || maxLength <= 0)
                return "";
            var sb = new StringBuilder(Math.Min(raw!.Length, maxLength + 1));
            bool pendingSpace = false, pendingBreak = false;
            foreach (char c in raw)
            {
                if (multiline && (c == '\n' || c == '\r'))
                {
                    pendingBreak = sb.Length > 0;
                    continue;
                }
                if (IsWhitespace(c))
                {
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (IsInvisible(c))
                    continue;
                if (pendingBreak)
                    sb.Append('\n');
                else if (pendingSpace)
                    sb.Append(' ');
                pendingBreak = pendingSpace = false;
                sb.Append(c);
                if (sb.Length > maxLength)
                    break;
            }
            if (sb.Length <= maxLength)
                return sb.ToString();
            int cut = maxLength;
            if (char.IsHighSurrogate(sb[cut - 1]))
                cut--;
            return sb.ToString(0, cut).TrimEnd();
        }

        /// <summary>An ISO 8601 timestamp string, normalised to UTC; null when missing or invalid.</summary>
        public static DateTimeOffset? GetTimestamp(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object
                || !obj.TryGetProperty(name, out JsonElement element)
                || element.ValueKind != JsonValueKind.String
                || !element.TryGetDateTimeOffset(out DateTimeOffset time))
                return null;
            return time.ToUniversalTime();
        }

        private static bool IsWhitespace(char c)
            => c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\u00A0' || c == '\u3000'
               || (c >= '\u2000' && c <= '\u200A');

        private static bool IsInvisible(char c)
            => c < ' ' || (c >= '\u007F' && c <= '\u009F') || (c >= '\u200B' && c <= '\u200F')
               || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2060' && c <= '\u206F')
               || c == '\uFEFF' || c == '\u00AD' || c == '\u2028' || c == '\u2029'
               || (c >= '\uFFF9' && c <= '\uFFFB');
    }
}

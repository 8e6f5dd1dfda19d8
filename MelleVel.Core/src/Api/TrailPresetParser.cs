/*
 * Turns a trail preset JSON body into a TrailManifest, or returns false with an error message.
 * Text input is length-checked, encoded to UTF-8 and passed to the byte overload. That overload
 * parses the document, requires a positive "schema" and a "trail" object, and hands the trail to
 * TryMapTrail. TryMapTrail turns accessor exceptions into errors. The core mapping then checks id,
 * version and effect, the optional number, colour and option collections, the required flashing
 * flag, the display names and an optional preview, in that order. The first failure stops the
 * mapping. A bad preview is dropped rather than treated as an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// Validates and maps a trail preset document.
    /// Bounded, side-effect-free and deterministic.
    /// </summary>
    public static class TrailPresetParser
    {
        /// <summary>Parses a preset body given as text; maps it UTF-8.</summary>
        public static bool TryParse(
            string json, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out TrailManifest? manifest, out string error)
        {
            // A null string is an error, but an empty string is encoded and left to the byte
            // overload to reject.
            if (json == null)
            {
                manifest = null;
                error = "JSON document is empty";
                return false;
            }
            // A cheap pre-check on UTF-16 characters. UTF-8 needs at least one byte per character,
            // so nothing rejected here could have fit in bytes. The reverse does not hold: 40,000
            // 'é' characters pass here but encode to 80,000 bytes, so the byte overload must still
            // enforce the cap.
            if (json.Length > TrailLimits.MaxPresetJsonBytes)
            {
                manifest = null;
                error = "JSON document is larger than "
                      + TrailLimits.MaxPresetJsonBytes + " bytes";
                return false;
            }
            return TryParse(Encoding.UTF8.GetBytes(json), policy, out manifest, out error);
        }

        /// <summary>Parses a fetched preset body – same semantics.</summary>
        public static bool TryParse(
            byte[] utf8Json, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out TrailManifest? manifest, out string error)
        {
            // Throws before any parsing. The string overload returns false on null json first, so
            // in that case this throw is never reached.
            if (policy == null)
                throw new ArgumentNullException(nameof(policy));
            manifest = null;
            if (!JsonRead.TryParseDocument(
                    utf8Json, TrailLimits.MaxPresetJsonBytes,
                    out JsonDocument? document, out error))
                return false;

            // Disposes the document on every return path, including the early failures below.
            using (document)
            {
                JsonElement root = document!.RootElement;
                long schema;
                // The schema must be an integer from 1 to int.MaxValue. Its value is only
                // validated here and not passed on.
                if (!JsonRead.TryGetIntegerInRange(
                        root, "schema", 1, int.MaxValue, out schema))
                {
                    error = "'schema' must be a positive integer";
                    return false;
                }
                if (!JsonRead.TryGetObject(root, "trail", out JsonElement trail))
                {
                    error = "'trail' object is missing";
                    return false;
                }
                return TryMapTrail(trail, policy, out manifest, out error);
            }
        }

        /// <summary>
        /// Maps the preset's <c>trail</c> object. Every leaf is rechecked and
        /// any element/kind surprise is converted into an error instead of
        /// escaping as an exception to the caller.
        /// </summary>
        internal static bool TryMapTrail(
            JsonElement trail, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out TrailManifest? manifest, out string error)
        {
            try
            {
                // Only InvalidOperationException is caught, which JsonElement accessors throw when
                // a value's kind does not match the requested type. Any other exception reaches
                // the caller.
                return TryMapTrailCore(trail, policy, out manifest, out error);
            }
            catch (InvalidOperationException ex)
            {
                // A leaf JSON type did not match the requested accessor.
                manifest = null;
                error = "unexpected JSON content: " + ex.Message;
                return false;
            }
        }

        private static bool TryMapTrailCore(
            JsonElement trail, ApiEndpointPolicy policy,
            out TrailManifest? manifest, out string error)
        {
            manifest = null;
            if (trail.ValueKind != JsonValueKind.Object)
            {
                error = "'trail' is not an object";
                return false;
            }

            long id;
            if (!JsonRead.TryGetIntegerInRange(
                    trail, "id", 1, ApiLimits.MaxId, out id))
            {
                error = "'trail.id' must be a positive integer of at most 10 digits";
                return false;
            }
            string version = JsonRead.GetString(trail, "version");
            if (!PairManifestParser.IsValidVersion(version))
            {
                error = "'trail.version' must be 1-64 characters of [A-Za-z0-9._-]";
                return false;
            }
            string effect = JsonRead.GetString(trail, "effect");
            if (!IsValidEffectName(effect))
            {
                error = "'trail.effect' must be 1-"
                      + TrailLimits.MaxEffectLength + " lower-case letters";
                return false;
            }

            // Numbers
            if (!TryMapNumbers(trail, out Dictionary<string, double> numbers, out error))
                return false;
            // Colours
            if (!TryMapColors(trail, out List<uint> colors, out error))
                return false;
            // Options
            if (!TryMapOptions(trail, out Dictionary<string, string> options, out error))
                return false;

            // The key is required and must be a JSON true or false literal. A string "true", a
            // number or null all fail.
            if (!trail.TryGetProperty("flashing", out JsonElement flashing)
                || (flashing.ValueKind != JsonValueKind.True
                    && flashing.ValueKind != JsonValueKind.False))
            {
                error = "'trail.flashing' must be a boolean";
                return false;
            }

            string nameEn = JsonRead.GetDisplayText(
                trail, "name_en", ApiLimits.MaxNameLength, false);
            string name = JsonRead.GetDisplayText(
                trail, "name", ApiLimits.MaxNameLength, false);
            // Name fallback: name, then name_en, then "#" plus the id. With id 42 and neither name
            // present, both names become "#42". An empty name_en then takes a copy of name.
            if (name.Length == 0)
                name = nameEn.Length > 0 ? nameEn : "#" + id.ToString(CultureInfo.InvariantCulture);
            if (nameEn.Length == 0)
                nameEn = name;

            // Runs only after every required field has passed. It returns null rather than an
            // error, so a malformed preview never fails the whole preset.
            TrailPreviewRef? preview = MapPreview(trail, policy);

            manifest = new TrailManifest(
                id, version, name, nameEn, effect, numbers, colors, options,
                flashing.ValueKind == JsonValueKind.True, preview);
            error = "";
            return true;
        }

        // ------------------------------------------------------------ mapping

        private static bool TryMapNumbers(
            JsonElement trail, out Dictionary<string, double> numbers, out string error)
        {
            numbers = new Dictionary<string, double>(StringComparer.Ordinal);
            // A missing "numbers" key gives an empty dictionary and success; a key that is present
            // must be an object.
            if (!trail.TryGetProperty("numbers", out JsonElement container))
            {
                error = ""; return true;
            }
            if (container.ValueKind != JsonValueKind.Object)
            {
                error = "'trail.numbers' must be an object";
                return false;
            }
            foreach (JsonProperty p in container.EnumerateObject())
            {
                // The count is checked before the key, so a 33rd entry reports the size limit even
                // when its key is also invalid.
                if (numbers.Count >= TrailLimits.MaxNumbers)
                {
                    error = "'trail.numbers' has more than " + TrailLimits.MaxNumbers + " entries";
                    return false;
                }
                if (!IsValidParameterKey(p.Name))
                {
                    error = "'trail.numbers' key must be 1-"
                          + TrailLimits.MaxKeyLength + " characters of [a-z_]";
                    return false;
                }
                // JsonDocument keeps repeated property names, and EnumerateObject yields each one.
                // This check turns a repeated key into an error instead of an exception from Add.
                if (numbers.ContainsKey(p.Name))
                {
                    error = "'trail.numbers' has a duplicate key";
                    return false;
                }
                double number;
                if (!TryGetFiniteNumber(p.Value, out number))
                {
                    // The "0e0" format prints the limit 1000000.0 as "1e6".
                    error = "'trail.numbers." + p.Name
                          + "' must be a finite number within ±"
                          + TrailLimits.MaxNumberMagnitude.ToString(
                                "0e0", CultureInfo.InvariantCulture);
                    return false;
                }
                numbers.Add(p.Name, number);
            }
            error = "";
            return true;
        }

        private static bool TryMapColors(
            JsonElement trail, out List<uint> colors, out string error)
        {
            colors = new List<uint>();
            if (!trail.TryGetProperty("colors", out JsonElement container))
            {
                error = ""; return true;
            }
            if (container.ValueKind != JsonValueKind.Array)
            {
                error = "'trail.colors' must be an array";
                return false;
            }
            // Each entry must be a string that TryParseColor accepts. At most MaxColors (16)
            // entries are allowed, and their order is kept.
            foreach (JsonElement item in container.EnumerateArray())
            {
                if (colors.Count >= TrailLimits.MaxColors)
                {
                    error = "'trail.colors' has more than " + TrailLimits.MaxColors + " entries";
                    return false;
                }
                uint argb;
                if (!TryParseColor(JsonRead.GetStringValue(item), out argb))
                {
                    error = "'trail.colors' entries must look like #AARRGGBB";
                    return false;
                }
                colors.Add(argb);
            }
            error = "";
            return true;
        }

        private static bool TryMapOptions(
            JsonElement trail, out Dictionary<string, string> options, out string error)
        {
            options = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!trail.TryGetProperty("options", out JsonElement container))
            {
                error = ""; return true;
            }
            if (container.ValueKind != JsonValueKind.Object)
            {
                error = "'trail.options' must be an object";
                return false;
            }
            foreach (JsonProperty p in container.EnumerateObject())
            {
                if (options.Count >= TrailLimits.MaxOptions)
                {
                    error = "'trail.options' has more than " + TrailLimits.MaxOptions + " entries";
                    return false;
                }
                if (!IsValidParameterKey(p.Name))
                {
                    error = "'trail.options' key must be 1-"
                          + TrailLimits.MaxKeyLength + " characters of [a-z_]";
                    return false;
                }
                if (options.ContainsKey(p.Name))
                {
                    error = "'trail.options' has a duplicate key";
                    return false;
                }
                // Option keys use the same [a-z_] grammar as number keys; values also allow digits
                // and '-'.
                string value = JsonRead.GetStringValue(p.Value);
                if (!IsValidOptionValue(value))
                {
                    error = "'trail.options." + p.Name
                          + "' must be 1-" + TrailLimits.MaxOptionValueLength
                          + " characters of [a-z0-9_-]";
                    return false;
                }
                options.Add(p.Name, value);
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Returns null when the preview object is missing, its sha256 fails Sha256Hex.IsValid, or
        /// the policy rejects its url. The policy's reason is discarded.
        /// </summary>
        private static TrailPreviewRef? MapPreview(JsonElement trail, ApiEndpointPolicy policy)
        {
            if (!JsonRead.TryGetObject(trail, "preview", out JsonElement obj))
                return null;
            string sha = JsonRead.GetString(obj, "sha256");
            if (!IO.Sha256Hex.IsValid(sha))
                return null;
            Uri? uri;
            string reason;
            if (!policy.TryParseAllowedUrl(JsonRead.GetString(obj, "url"), out uri, out reason))
                return null;
            return new TrailPreviewRef(uri!, sha);
        }

        // ------------------------------------------------------------ leaves

        internal static bool TryGetFiniteNumber(JsonElement element, out double value)
        {
            value = 0;
            // Requires JSON-number syntax, so a string can never pass.
            double raw;
            // The element must be a JSON number token, so a quoted "1.5" is rejected before
            // TryGetDouble runs.
            if (element.ValueKind != JsonValueKind.Number
                || !element.TryGetDouble(out raw))
                return false;
            // The bound is inclusive: 1000000 and -1000000 pass, and 1000000.5 fails. NaN and
            // infinity are checked explicitly, whether or not TryGetDouble would return them.
            if (double.IsNaN(raw) || double.IsInfinity(raw)
                || Math.Abs(raw) > TrailLimits.MaxNumberMagnitude)
                return false;
            value = raw;
            return true;
        }

        // ---------------------------------------------------------- grammars

        /// <summary>Effect name grammar: 1-24 lower-case letters.</summary>
        public static bool IsValidEffectName(string value)
        {
            return IsToken(value, TrailLimits.MaxEffectLength,
                allowDigits: false, allowUnderscore: false, allowDash: false);
        }

        /// <summary>Number/option key grammar: 1-24 chars of [a-z_].</summary>
        public static bool IsValidParameterKey(string value)
        {
            return IsToken(value, TrailLimits.MaxKeyLength,
                allowDigits: false, allowUnderscore: true, allowDash: false);
        }

        /// <summary>Option value grammar: 1-32 chars of [a-z0-9_-].</summary>
        public static bool IsValidOptionValue(string value)
        {
            return IsToken(value, TrailLimits.MaxOptionValueLength,
                allowDigits: true, allowUnderscore: true, allowDash: true);
        }

        /// <summary>
        /// Parses <c>#AARRGGBB</c> into ARGB. Hex only.
        /// </summary>
        public static bool TryParseColor(string text, out uint argb)
        {
            argb = 0;
            // Exactly nine characters: '#' then eight hex digits, so "#FFF" and "FF000000" both
            // fail.
            if (text == null || text.Length != 9 || text[0] != '#')
                return false;
            uint value = 0;
            for (int i = 1; i < 9; i++)
            {
                int digit = HexValue(text[i]);
                if (digit < 0)
                    return false;
                // Eight digits of four bits each fill the 32-bit value exactly, with no overflow.
                // "#80ff0000" gives 0x80FF0000, with the alpha in the high byte.
                value = (value << 4) | (uint)digit;
            }
            argb = value;
            return true;
        }

        /// <summary>Formats an ARGB colour as <c>#AARRGGBB</c>.</summary>
        public static string FormatColor(uint argb)
        {
            // Always writes upper-case hex, so "#80ff0000" parses and then formats as "#80FF0000".
            return "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>ASCII-only token grammar (explicit ranges).</summary>
        private static bool IsToken(string value, int maxLength,
            bool allowDigits, bool allowUnderscore, bool allowDash)
        {
            // Null and empty strings both fail. Only lower-case ASCII letters are always allowed;
            // digits, '_' and '-' each need their own flag, and upper case never passes.
            if (string.IsNullOrEmpty(value) || value.Length > maxLength)
                return false;
            foreach (char c in value)
            {
                bool ok = (c >= 'a' && c <= 'z')
                       || (allowDigits && c >= '0' && c <= '9')
                       || (allowUnderscore && c == '_')
                       || (allowDash && c == '-');
                if (!ok)
                    return false;
            }
            return true;
        }
    }
}

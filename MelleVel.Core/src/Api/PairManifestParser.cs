/*
 * Turns the bytes of a fetched pair document into a PairManifest or an error text. TryParse checks
 * the policy, then passes the document's "pair" object through JsonRead.TryMapDocument to
 * TryMapPair. TryMapPair reads the id, the version and the cursors in that order and returns at
 * the first failure. Each cursor role goes through TryMapCursor, which uses the same
 * ApiEndpointPolicy to vet the image URL. The collection and the page URL are optional:
 * MapCollection and MapPageUrl turn bad values into null instead of failing, and both are public
 * so other readers can share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// Validates and maps a pair document (<c>{"schema":n,"pair":{…}}</c>). The field names match
    /// the library manifest, whose reader reuses <see cref="MapCollection"/> and <see cref="MapPageUrl"/>.
    /// </summary>
    public static class PairManifestParser
    {
        /// <summary>Parses a fetched pair body; false with an error text on any bad input.</summary>
        public static bool TryParse(
            byte[] utf8Json, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out PairManifest? manifest, out string error)
        {
            // A null policy throws here, before any JSON is read.
            if (policy == null)
                throw new ArgumentNullException(nameof(policy));
            // The lambda captures policy so that TryMapPair fits the delegate shape TryMapDocument
            // takes; the pair member is requested as a JSON object.
            return JsonRead.TryMapDocument(utf8Json, "pair", JsonValueKind.Object,
                (JsonElement pair, out PairManifest? mapped, out string problem) => TryMapPair(pair, policy, out mapped, out problem),
                out manifest, out error);
        }

        private static bool TryMapPair(
            JsonElement pair, ApiEndpointPolicy policy, out PairManifest? manifest, out string error)
        {
            manifest = null;
            // Checks run in a fixed order and stop at the first failure, so the error text names
            // only the first bad field.
            if (!JsonRead.TryGetIntegerInRange(pair, "id", 1, ApiLimits.MaxId, out long id))
            {
                error = "'pair.id' must be a positive integer of at most 10 digits";
                return false;
            }
            string version = JsonRead.GetString(pair, "version");
            if (!IsValidVersion(version))
            {
                error = "'pair.version' must be 1-64 characters of [A-Za-z0-9._-]";
                return false;
            }
            if (!JsonRead.TryGetObject(pair, "cursors", out JsonElement cursors))
            {
                error = "'pair.cursors' object is missing";
                return false;
            }

            // If one role shows up twice, the indexer assignment below keeps the later entry
            // instead of throwing as Add would.
            var resolved = new Dictionary<CursorRole, PairCursor>();
            foreach (JsonProperty property in cursors.EnumerateObject())
            {
                // Unknown role keys are skipped, as in the library manifest.
                if (!CursorRoles.TryFromApiKey(property.Name, out CursorRole role))
                    continue;
                // One bad cursor of a known role fails the whole pair; TryMapCursor has already
                // set error.
                if (!TryMapCursor(role, property.Value, policy, out PairCursor? cursor, out error))
                    return false;
                resolved[role] = cursor!;
            }
            // An object holding no keys, or only unknown ones, ends up here.
            if (resolved.Count == 0)
            {
                error = "'pair.cursors' has no known cursor role";
                return false;
            }

            string name = JsonRead.GetDisplayText(pair, "name", ApiLimits.MaxNameLength, false);
            string nameEn = JsonRead.GetDisplayText(pair, "name_en", ApiLimits.MaxNameLength, false);
            // With name empty the English name is used, and with both empty "#" plus the id, so id
            // 42 with neither gives "#42" for both fields.
            if (name.Length == 0)
                name = nameEn.Length > 0 ? nameEn : "#" + id.ToString(CultureInfo.InvariantCulture);
            if (nameEn.Length == 0)
                nameEn = name;

            // Collection and page URL are mapped last and never fail the parse.
            manifest = new PairManifest(id, version, name, nameEn, MapCollection(pair), MapPageUrl(pair, policy), resolved);
            error = "";
            return true;
        }

        private static bool TryMapCursor(
            CursorRole role, JsonElement element, ApiEndpointPolicy policy, out PairCursor? cursor, out string error)
        {
            cursor = null;
            // The prefix opens a quote that each message below closes, giving for example
            // 'pair.cursors.<key>.image' object is missing.
            string key = "'pair.cursors." + CursorRoles.ApiKey(role);
            if (!JsonRead.TryGetObject(element, "image", out JsonElement image))
            {
                error = key + ".image' object is missing";
                return false;
            }
            // The image URL must pass the endpoint policy, and the policy's reason is carried into
            // the error text.
            if (!policy.TryParseAllowedUrl(JsonRead.GetString(image, "url"), out Uri? url, out string reason))
            {
                error = key + ".image.url' is not allowed: " + reason;
                return false;
            }
            // Ordinal comparison, so the format must match exactly, including case.
            if (!string.Equals(JsonRead.GetString(image, "format"), ApiLimits.PngFormat, StringComparison.Ordinal))
            {
                error = key + ".image.format' must be \"" + ApiLimits.PngFormat + "\"";
                return false;
            }
            string sha256 = JsonRead.GetString(image, "sha256");
            if (!IO.Sha256Hex.IsValid(sha256))
            {
                error = key + ".image.sha256' must be 64 lower-case hex characters";
                return false;
            }
            if (!JsonRead.TryGetIntegerInRange(image, "bytes", 1, ApiLimits.MaxImageBytes, out long bytes))
            {
                error = key + ".image.bytes' must be 1-" + ApiLimits.MaxImageBytes;
                return false;
            }
            // Only width is range-checked; height must be an integer equal to width, so it falls
            // in the same range. A 64 by 48 image fails here, and so does a missing height.
            if (!JsonRead.TryGetIntegerInRange(image, "width", ApiLimits.MinImageDimension, ApiLimits.MaxImageDimension, out long width)
                || !JsonRead.TryGetInteger(image, "height", out long height)
                || height != width)
            {
                error = key + ".image' must be square, " + ApiLimits.MinImageDimension + "-" + ApiLimits.MaxImageDimension + " pixels";
                return false;
            }
            // grid is read before x and y and bounds them: with grid 32, x and y must be 0-31.
            // Because of the short-circuit chain, x and y are never read when grid fails.
            if (!JsonRead.TryGetObject(element, "hotspot", out JsonElement hotspot)
                || !JsonRead.TryGetIntegerInRange(hotspot, "grid", ApiLimits.MinGrid, ApiLimits.MaxGrid, out long grid)
                || !JsonRead.TryGetIntegerInRange(hotspot, "x", 0, grid - 1, out long x)
                || !JsonRead.TryGetIntegerInRange(hotspot, "y", 0, grid - 1, out long y))
            {
                error = key + ".hotspot' must hold x and y inside a grid of " + ApiLimits.MinGrid + "-" + ApiLimits.MaxGrid;
                return false;
            }
            // url is non-null here because TryParseAllowedUrl returned true.
            cursor = new PairCursor(role, new PairImage(url!, sha256, bytes, (int)width, (int)height),
                new GridHotspot((int)x, (int)y, (int)grid));
            error = "";
            return true;
        }

        /// <summary>Version grammar: 1-64 characters of [A-Za-z0-9._-]; false for null.</summary>
        public static bool IsValidVersion(string? version)
        {
            // Null and empty fail first. Only ASCII letters, digits, dot, underscore and hyphen
            // pass: "1.2.0-beta" passes, while "1.2 beta" fails on the space. Non-ASCII letters
            // also fail, because the checks are plain char range comparisons.
            if (string.IsNullOrEmpty(version) || version!.Length > ApiLimits.MaxVersionLength)
                return false;
            foreach (char c in version)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                          || c == '.' || c == '_' || c == '-';
                if (!ok)
                    return false;
            }
            return true;
        }

        /// <summary>The <c>collection</c> object of <paramref name="obj"/>; null when absent or invalid.</summary>
        public static CollectionInfo? MapCollection(JsonElement obj)
        {
            // Any invalid part returns null rather than an error, so a bad collection only drops
            // the collection from the manifest.
            if (!JsonRead.TryGetObject(obj, "collection", out JsonElement collection)
                || !JsonRead.TryGetIntegerInRange(collection, "id", 1, ApiLimits.MaxId, out long id))
                return null;
            string slug = JsonRead.GetString(collection, "slug");
            if (slug == null || slug.Length == 0 || slug.Length > ApiLimits.MaxSlugLength)
                return null;
            string name = JsonRead.GetDisplayText(collection, "name", ApiLimits.MaxNameLength, false);
            // An empty display name falls back to the slug.
            return new CollectionInfo(id, slug, name.Length > 0 ? name : slug);
        }

        /// <summary>The <c>page_url</c> of <paramref name="obj"/> when the policy allows it; otherwise null.</summary>
        public static string? MapPageUrl(JsonElement obj, ApiEndpointPolicy policy)
        {
            // The policy's reason is discarded, and a refused or missing URL becomes null.
            // AbsoluteUri gives the URL in Uri's normalized form, not the raw JSON text.
            return policy.TryParseAllowedUrl(JsonRead.GetString(obj, "page_url"), out Uri? uri, out _)
                ? uri!.AbsoluteUri
                : null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

namespace MelleVel.Core.Library
{
    /// <summary>
    /// Reads and writes the per-pair <c>manifest.json</c>.
    ///
    /// Writing is hand-rolled with <see cref="Utf8JsonWriter"/> rather than serializing <see cref="LibraryEntry"/>
    /// directly, so the JSON names and layout are explicit. Every field name below is a JSON name, not a
    /// property name.
    ///
    /// Reading reuses the remote manifest's own checks: <see cref="PairManifestParser.IsValidVersion"/>,
    /// <see cref="PairManifestParser.MapCollection"/> and <see cref="PairManifestParser.MapPageUrl"/>.
    /// </summary>
    internal static class LibraryManifestSerializer
    {
        /// <summary>The schema version inside the file.</summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// The largest manifest accepted. Every value the reader needs is already bounded, so a valid
        /// manifest fits with margin while a hostile file cannot occupy unbounded memory.
        /// </summary>
        public const int MaxManifestBytes = 262144;

        /// <summary>
        /// Writes the manifest as indented UTF-8 JSON. Timestamps are written in UTC.
        /// </summary>
        public static byte[] Write(LibraryEntry entry)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("library_schema", CurrentSchema);
                    writer.WriteNumber("id", entry.Id);
                    writer.WriteString("version", entry.Version);
                    writer.WriteString("name", entry.Name);
                    writer.WriteString("name_en", entry.NameEn);

                    // Collection: id, slug and name only.
                    if (entry.Collection != null)
                    {
                        writer.WriteStartObject("collection");
                        writer.WriteNumber("id", entry.Collection.Id);
                        writer.WriteString("slug", entry.Collection.Slug);
                        writer.WriteString("name", entry.Collection.Name);
                        writer.WriteEndObject();
                    }

                    if (entry.PageUrl != null)
                    {
                        writer.WriteString("page_url", entry.PageUrl);
                    }

                    // Converting to UTC writes an offset-zero timestamp, so two writes of the same
                    // instant match whatever the local offset.
                    writer.WriteString("downloaded_at", entry.DownloadedAt.ToUniversalTime());
                    writer.WriteString("last_checked_at", entry.LastCheckedAt.ToUniversalTime());
                    writer.WriteBoolean("available_online", entry.AvailableOnline);

                    // Roles are written in enum order so the output is stable.
                    writer.WriteStartObject("cursors");
                    // Ordered by the numeric enum value, not by the API key, so the same entry
                    // always writes the same bytes.
                    foreach (LibraryCursor cursor in entry.Cursors.Values.OrderBy(c => (int)c.Role))
                    {
                        writer.WriteStartObject(CursorRoles.ApiKey(cursor.Role));
                        writer.WriteString("sha256", cursor.Sha256);
                        writer.WriteNumber("bytes", cursor.Bytes);
                        writer.WriteNumber("width", cursor.Width);
                        writer.WriteNumber("height", cursor.Height);
                        writer.WriteStartObject("hotspot");
                        writer.WriteNumber("x", cursor.Hotspot.X);
                        writer.WriteNumber("y", cursor.Hotspot.Y);
                        writer.WriteNumber("grid", cursor.Hotspot.Grid);
                        writer.WriteEndObject();
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Validates and maps one manifest snapshot. Every failure is false with a diagnostic, never a
        /// throw, because a hand-edited or corrupt manifest must degrade only that one pair.
        /// </summary>
        public static bool TryRead(byte[] json, long expectedId, ApiEndpointPolicy policy, out LibraryEntry entry, out string error)
        {
            entry = null;

            // The size cap is given to the parser, so an oversized file fails before any of it is
            // parsed.
            if (!JsonRead.TryParseDocument(json, MaxManifestBytes, out JsonDocument document, out error))
            {
                return false;
            }

            using (document)
            {
                JsonElement root = document.RootElement;

                // A schema other than exactly 1, older or newer, is rejected instead of being read
                // with the wrong rules.
                if (!JsonRead.TryGetInteger(root, "library_schema", out long schema) || schema != CurrentSchema)
                {
                    error = "unsupported library_schema";
                    return false;
                }

                // The stored id must agree with the directory name or the bytes do not belong to that
                // directory and are not trusted.
                if (!JsonRead.TryGetInteger(root, "id", out long id) || id != expectedId)
                {
                    error = "manifest id does not match its directory";
                    return false;
                }

                string version = JsonRead.GetString(root, "version");
                if (!PairManifestParser.IsValidVersion(version))
                {
                    error = "invalid version";
                    return false;
                }

                DateTimeOffset? downloadedAt = JsonRead.GetTimestamp(root, "downloaded_at");
                DateTimeOffset? lastChecked = JsonRead.GetTimestamp(root, "last_checked_at");
                if (downloadedAt == null || lastChecked == null)
                {
                    error = "invalid timestamps";
                    return false;
                }

                // A missing, null or wrong-kind available_online is malformed.
                if (!root.TryGetProperty("available_online", out JsonElement onlineElement)
                    || (onlineElement.ValueKind != JsonValueKind.True && onlineElement.ValueKind != JsonValueKind.False))
                {
                    error = "available_online must be a boolean";
                    return false;
                }

                if (!JsonRead.TryGetObject(root, "cursors", out JsonElement cursors))
                {
                    error = "cursors object is missing";
                    return false;
                }

                var resolved = new Dictionary<CursorRole, LibraryCursor>();
                foreach (JsonProperty property in cursors.EnumerateObject())
                {
                    // An unknown role key is skipped, but a known key with a bad value fails the
                    // whole manifest.
                    if (!CursorRoles.TryFromApiKey(property.Name, out CursorRole role))
                    {
                        // Unknown keys are skipped for forward compatibility.
                        continue;
                    }

                    if (!TryReadCursor(role, property.Value, out LibraryCursor cursor, out error))
                    {
                        return false;
                    }

                    // Indexer assignment, so if two JSON keys map to the same role the later one
                    // wins without error.
                    resolved[role] = cursor;
                }

                // A manifest whose cursors object holds only unknown keys also ends here.
                if (resolved.Count == 0)
                {
                    error = "manifest has no cursors";
                    return false;
                }

                string name = JsonRead.GetDisplayText(root, "name", ApiLimits.MaxNameLength, false);
                string nameEn = JsonRead.GetDisplayText(root, "name_en", ApiLimits.MaxNameLength, false);

                // Fallbacks: a missing name takes name_en, then "#" plus the id, e.g. "#12345";
                // then an empty name_en copies name, so both end non-empty.
                if (name.Length == 0)
                {
                    name = nameEn.Length > 0 ? nameEn : "#" + id;
                }

                if (nameEn.Length == 0)
                {
                    nameEn = name;
                }

                entry = new LibraryEntry(
                    id,
                    version,
                    name,
                    nameEn,
                    PairManifestParser.MapCollection(root),
                    PairManifestParser.MapPageUrl(root, policy),
                    resolved,
                    downloadedAt.Value,
                    lastChecked.Value,
                    onlineElement.ValueKind == JsonValueKind.True);
                error = "";
                return true;
            }
        }

        /// <summary>Bounds checks for one role entry; the image bytes are not read here.</summary>
        private static bool TryReadCursor(CursorRole role, JsonElement element, out LibraryCursor cursor, out string error)
        {
            cursor = null;
            string key = CursorRoles.ApiKey(role);

            if (element.ValueKind != JsonValueKind.Object)
            {
                error = key + ": not an object";
                return false;
            }

            string sha256 = JsonRead.GetString(element, "sha256");
            if (!Sha256Hex.IsValid(sha256))
            {
                error = key + ": invalid sha256";
                return false;
            }

            // The byte bound 4194304 is 4 MiB; a zero-length file is rejected too.
            if (!JsonRead.TryGetIntegerInRange(element, "bytes", 1, ApiLimits.MaxImageBytes, out long bytes))
            {
                error = key + ": invalid bytes";
                return false;
            }

            // Height is bounded only by equality with width, which already lies in 16..1024.
            if (!JsonRead.TryGetIntegerInRange(element, "width", ApiLimits.MinImageDimension, ApiLimits.MaxImageDimension, out long width)
                || !JsonRead.TryGetInteger(element, "height", out long height)
                || width != height)
            {
                error = key + ": invalid image size";
                return false;
            }

            // Grid is read first because it sets the upper bound for x and y: with grid 32, x and
            // y must be 0..31.
            if (!JsonRead.TryGetObject(element, "hotspot", out JsonElement hotspot)
                || !JsonRead.TryGetIntegerInRange(hotspot, "grid", ApiLimits.MinGrid, ApiLimits.MaxGrid, out long grid)
                || !JsonRead.TryGetIntegerInRange(hotspot, "x", 0, grid - 1, out long x)
                || !JsonRead.TryGetIntegerInRange(hotspot, "y", 0, grid - 1, out long y))
            {
                error = key + ": invalid hotspot";
                return false;
            }

            // Every value was range-checked above, so the casts to int cannot truncate.
            cursor = new LibraryCursor(role, sha256, bytes, (int)width, (int)height, new GridHotspot((int)x, (int)y, (int)grid));
            error = "";
            return true;
        }
    }
}

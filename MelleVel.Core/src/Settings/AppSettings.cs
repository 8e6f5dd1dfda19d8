/*
 * AppSettings is the mutable settings model: ArtScale and RecentPairIds are checked in their
 * setters, and Clone copies every property. SettingsStore keeps it as settings.json in the state
 * directory. Load starts from a default AppSettings and copies in each JSON field only when it has
 * the expected kind and passes the same range checks, so one bad field keeps its default without
 * failing the rest; a missing, empty, oversized, unreadable or unparsable file gives all defaults.
 * Save builds the whole document in memory, writes optional fields only when set and in range, and
 * then hands the bytes to AtomicFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.Json;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

namespace MelleVel.Core.Settings
{
    /// <summary>
    /// Loaded/saved settings model: a first run uses defaults, and a save
    /// writes only known fields.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// All three presets fall inside the (0, 1] range that IsValidArtScale accepts, so any of
        /// them can be assigned to ArtScale.
        /// </summary>
        public static IReadOnlyList<double> ArtScalePresets { get; } = new[] { 1.0, 0.75, 0.5 };
        public const double DefaultArtScale = 1.0;

        /// <summary>
        /// Cursor base size in pixels: a multiple of 16 in [32, 256].
        /// </summary>
        public static bool IsValidCursorBaseSize(int size)
        {
            // Example: 48 passes because 48 % 16 == 0; 40 fails the multiple check; 272 is a
            // multiple of 16 but lies above 256.
            return size >= 32 && size <= 256 && size % 16 == 0;
        }

        /// <summary>null means the default size.</summary>
        public int? CursorBaseSize { get; set; }

        /// <summary>
        /// The setter does not range-check; Save omits any id outside 1..ApiLimits.MaxId, so such a
        /// value comes back as null on the next Load.
        /// </summary>
        public long? HomeArrowPairId { get; set; }

        public long? HomeHandPairId { get; set; }
        /// <summary>
        /// The setter throws for NaN, zero, negatives and anything above 1, so an instance never
        /// holds an out-of-range scale; Load checks before assigning so that this throw cannot
        /// happen there.
        /// </summary>
        public double ArtScale
        {
            get { return _artScale; }
            set
            {
                if (!IsValidArtScale(value))
                    throw new ArgumentOutOfRangeException(nameof(value), "Art scale must be in (0, 1].");
                _artScale = value;
            }
        }

        /// <summary>Validated against the supported language codes on load.</summary>
        public string Language { get; set; }

        /// <summary>An advanced developer/operator override of the API base URL.</summary>
        public string ApiBaseOverride { get; set; }
        public bool TrailsAllowed { get; set; }
        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }

        /// <summary>
        /// When set, closing the main window hides it to the tray instead of
        /// exiting. Off by default.
        /// </summary>
        public bool CloseToTray { get; set; }
        /// <summary>
        /// Any assigned sequence is replaced by a sanitized read-only copy, and assigning null
        /// gives an empty list.
        /// </summary>
        public IReadOnlyList<long> RecentPairIds
        {
            get { return _recentPairIds; }
            set { _recentPairIds = SanitizeRecent(value); }
        }

        public static bool IsValidArtScale(double value)
        {
            // Accepts the range (0, 1]: 0.5 and 1 pass, while 0, 1.25 and NaN fail.
            return !double.IsNaN(value) && value > 0 && value <= 1;
        }

        public AppSettings Clone()
        {
            // ArtScale goes through its validating setter, which cannot throw here because the
            // source value already passed it; RecentPairIds is sanitized again, which leaves an
            // already sanitized list with the same content.
            return new AppSettings
            {
                ArtScale = ArtScale,
                CursorBaseSize = CursorBaseSize,
                HomeArrowPairId = HomeArrowPairId,
                HomeHandPairId = HomeHandPairId,
                Language = Language,
                ApiBaseOverride = ApiBaseOverride,
                TrailsAllowed = TrailsAllowed,
                StartWithWindows = StartWithWindows,
                StartMinimized = StartMinimized,
                CloseToTray = CloseToTray,
                RecentPairIds = RecentPairIds,
            };
        }

        /// <summary>
        /// Keeps ids in input order, drops those outside 1..ApiLimits.MaxId and any repeats, and
        /// stops at MaxRecentPairs. Example: [5, 0, 5, 9] gives [5, 9].
        /// </summary>
        private static IReadOnlyList<long> SanitizeRecent(IEnumerable<long> ids)
        {
            var result = new List<long>();
            if (ids == null) return result;
            foreach (long id in ids)
            {
                if (id < 1 || id > ApiLimits.MaxId || result.Contains(id)) continue;
                result.Add(id);
                // Enumeration stops as soon as the cap is reached, so the rest of a long input is
                // never read.
                if (result.Count == MaxRecentPairs) break;
            }
            return result.AsReadOnly();
        }

        public const int MaxRecentPairs = 12;
        private double _artScale = DefaultArtScale;
        private IReadOnlyList<long> _recentPairIds = Array.Empty<long>();
    }

    /// <summary>
    /// Loads settings leniently (a missing, oversized or corrupt settings.json
    /// yields defaults) and saves them atomically.
    /// </summary>
    public sealed class SettingsStore
    {
        public const string FileName = "settings.json";
        /// <summary>
        /// Files longer than 64 KiB are treated like a missing file and are never read into memory.
        /// </summary>
        private const int MaxFileBytes = 64 * 1024;
        private const int MaxOverrideLength = 256;
        private readonly string _path;

        public SettingsStore(IAppPaths paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            // The full path is resolved once at construction, so a later change of the current
            // directory does not move the file.
            _path = Path.Combine(Path.GetFullPath(paths.StateDir), FileName);
        }

        public string FilePath { get { return _path; } }

        public AppSettings Load()
        {
            var defaults = new AppSettings();
            byte[] bytes;
            try
            {
                var info = new FileInfo(_path);
                // Size is checked before reading, so an empty or oversized file falls back to
                // defaults without being loaded; Exists is false when the file is missing.
                if (!info.Exists || info.Length == 0 || info.Length > MaxFileBytes) return defaults;
                bytes = File.ReadAllBytes(_path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException || ex is NotSupportedException)
            {
                // Read failures such as a locked file, denied access or a path the platform
                // rejects also give defaults instead of an exception.
                return defaults;
            }
            JsonDocument document;
            string ignored;
            // The parser's error text is discarded; any parse failure gives all defaults.
            if (!JsonRead.TryParseDocument(bytes, MaxFileBytes, out document, out ignored)) return defaults;
            // Disposing releases the document's pooled buffers, so every element must be read
            // inside this block.
            using (document)
            {
                JsonElement root = document.RootElement;
                // Each field stands on its own: for example "art_scale": 2 fails IsValidArtScale
                // and keeps 1.0, while the remaining fields still load.
                if (root.TryGetProperty("art_scale", out JsonElement scaleElement) &&
                    scaleElement.ValueKind == JsonValueKind.Number &&
                    scaleElement.TryGetDouble(out double scale) &&
                    AppSettings.IsValidArtScale(scale))
                {
                    defaults.ArtScale = scale;
                }
                // The language is read here but assigned further down only if IsValidLanguage
                // accepts it; otherwise it stays null.
                string language = JsonRead.GetString(root, "language");
                // TryGetInt32 fails for fractions such as 48.5 and for numbers beyond Int32, so
                // those leave the size at null.
                if (root.TryGetProperty("cursor_base_size", out JsonElement baseSizeElement) &&
                    baseSizeElement.ValueKind == JsonValueKind.Number &&
                    baseSizeElement.TryGetInt32(out int baseSize) &&
                    AppSettings.IsValidCursorBaseSize(baseSize))
                {
                    defaults.CursorBaseSize = baseSize;
                }
                defaults.HomeArrowPairId = ReadPairId(root, "home_arrow_pair_id");
                defaults.HomeHandPairId = ReadPairId(root, "home_hand_pair_id");
                if (MelleVelApiClient.IsValidLanguage(language)) defaults.Language = language;
                string overrideUrl = JsonRead.GetString(root, "api_base_override");
                // A whitespace-only value, or one longer than 256 characters before trimming, is
                // ignored; an accepted value is stored trimmed.
                if (!string.IsNullOrWhiteSpace(overrideUrl) && overrideUrl.Length <= MaxOverrideLength)
                    defaults.ApiBaseOverride = overrideUrl.Trim();
                // Only a JSON true counts: a missing key, the string "true" or the number 1 all
                // give false.
                defaults.TrailsAllowed = IsTrue(root, "trails_allowed");
                defaults.StartWithWindows = IsTrue(root, "start_with_windows");
                defaults.StartMinimized = IsTrue(root, "start_minimized");
                defaults.CloseToTray = IsTrue(root, "close_to_tray");
                // ReadIds gathers up to 64 integers without range checks; the RecentPairIds setter
                // then filters, dedupes and cuts them to 12.
                defaults.RecentPairIds = ReadIds(root, "recent_pairs");
            }
            return defaults;
        }

        private static bool IsTrue(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        }

        private static long? ReadPairId(JsonElement root, string name)
        {
            // A missing key, a non-number, a fraction or an id outside 1..ApiLimits.MaxId all give
            // null.
            if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number ||
                !value.TryGetInt64(out long id) || id < 1 || id > ApiLimits.MaxId)
                return null;
            return id;
        }

        private static List<long> ReadIds(JsonElement root, string name)
        {
            var result = new List<long>();
            if (!root.TryGetProperty(name, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
                return result;
            foreach (JsonElement element in array.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long id))
                    result.Add(id);
                // The check follows each add, so the list never exceeds 64; skipped non-number
                // elements do not count toward the limit.
                if (result.Count >= 64) break;
            }
            return result;
        }

        public void Save(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            using (var writeStream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(writeStream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    // Load does not read this schema number; it is only written.
                    w.WriteNumber("settings_schema", 1);
                    w.WriteNumber("art_scale", settings.ArtScale);
                    // Out-of-range optional values are left out of the file, so the next Load
                    // leaves them at null.
                    if (settings.CursorBaseSize.HasValue && AppSettings.IsValidCursorBaseSize(settings.CursorBaseSize.Value))
                        w.WriteNumber("cursor_base_size", settings.CursorBaseSize.Value);
                    if (settings.HomeArrowPairId.HasValue && settings.HomeArrowPairId.Value >= 1 && settings.HomeArrowPairId.Value <= ApiLimits.MaxId)
                        w.WriteNumber("home_arrow_pair_id", settings.HomeArrowPairId.Value);
                    if (settings.HomeHandPairId.HasValue && settings.HomeHandPairId.Value >= 1 && settings.HomeHandPairId.Value <= ApiLimits.MaxId)
                        w.WriteNumber("home_hand_pair_id", settings.HomeHandPairId.Value);
                    // Language and override are written exactly as held, without validation; Load
                    // checks them again when reading them back.
                    if (settings.Language != null) w.WriteString("language", settings.Language);
                    if (settings.ApiBaseOverride != null) w.WriteString("api_base_override", settings.ApiBaseOverride);
                    w.WriteBoolean("trails_allowed", settings.TrailsAllowed);
                    w.WriteBoolean("start_with_windows", settings.StartWithWindows);
                    w.WriteBoolean("start_minimized", settings.StartMinimized);
                    w.WriteBoolean("close_to_tray", settings.CloseToTray);
                    w.WriteStartArray("recent_pairs");
                    // RecentPairIds was already sanitized by its setter, so the written array
                    // holds at most 12 distinct ids in range.
                    foreach (long id in settings.RecentPairIds) w.WriteNumberValue(id);
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                // The document is complete in memory before any write begins, so an exception
                // while serializing leaves the existing file untouched.
                AtomicFile.WriteAllBytes(_path, writeStream.ToArray());
            }
        }
    }
}

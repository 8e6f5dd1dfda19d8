/*
 * Stores each downloaded trail preset in its own directory under the library's trails root, as one
 * preset.json that TrailLibrarySerializer writes and parses. Commit and UpdateFlags build a
 * TrailLibraryEntry and pass it to Write, which refuses a linked directory, creates the directory
 * if needed and writes the serialized bytes. TryLoad is the only read path, used by TryGet,
 * ListEntries and Commit. It checks existence, links and size before giving the bytes to TryRead
 * along with the id taken from the directory. Read failures come back as problem strings rather
 * than exceptions, while write failures are rethrown as IOException. The injected clock supplies
 * every timestamp.
 */
using MelleVel.Core.Api;
using MelleVel.Core.IO;
using MelleVel.Core.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// <c>preset.json</c> inside <c>library\trails\{id}\</c>. It holds a <b>complete</b>
    /// preset together with its library data (download time, last check, online availability).
    /// </summary>
    internal static class TrailLibrarySerializer
    {
        /// <summary><c>library_schema</c> of the file below.</summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// Produces one JSON object: the library metadata at top level and the preset under
        /// "trail". Timestamps are converted to UTC, and the numbers and options maps are written
        /// in ordinal key order, so the same manifest always yields the same bytes whatever order
        /// its dictionaries enumerate in.
        /// </summary>
        public static byte[] Write(TrailLibraryEntry entry)
        {
            TrailManifest m = entry.Manifest;
            using MemoryStream stream = new();
            // The writer sits in its own using block so it is disposed, and its buffered output
            // flushed, before stream.ToArray runs; reading the stream while the writer is still
            // open could return a truncated document.
            using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteNumber("library_schema", CurrentSchema);
                writer.WriteString("downloaded_at", entry.DownloadedAt.ToUniversalTime());
                writer.WriteString("last_checked_at", entry.LastCheckedAt.ToUniversalTime());
                writer.WriteBoolean("available_online", entry.AvailableOnline);

                // The preset itself.
                writer.WriteStartObject("trail");
                writer.WriteNumber("id", m.Id);
                writer.WriteString("version", m.Version);
                writer.WriteString("effect", m.Effect);
                writer.WriteString("name", m.Name);
                writer.WriteString("name_en", m.NameEn);
                writer.WriteStartObject("numbers");
                // Ordinal sort ignores culture: "Speed" comes before "alpha" because uppercase
                // letters have lower code points.
                foreach (KeyValuePair<string, double> n in m.Numbers.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WriteNumber(n.Key, n.Value);
                }
                writer.WriteEndObject();
                writer.WriteStartArray("colors");
                // Colors keep their list order and are formatted by the same parser class whose
                // TryMapTrail reads the trail object back in TryRead.
                foreach (uint c in m.Colors) { writer.WriteStringValue(TrailPresetParser.FormatColor(c)); }
                writer.WriteEndArray();
                writer.WriteStartObject("options");
                foreach (KeyValuePair<string, string> o in m.Options.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WriteString(o.Key, o.Value);
                }
                writer.WriteEndObject();
                writer.WriteBoolean("flashing", m.Flashing);
                // A missing preview omits the whole "preview" object rather than writing null.
                if (m.Preview is not null)
                {
                    writer.WriteStartObject("preview");
                    writer.WriteString("url", m.Preview.Url.AbsoluteUri);
                    writer.WriteString("sha256", m.Preview.Sha256);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        /// <summary>Inverse of <see cref="Write"/>, applying the same validation as the manifest.</summary>
        public static bool TryRead(byte[] json, long expectedId, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out TrailLibraryEntry? entry, out string error)
        {
            // entry stays null on every failure path; only the success path at the end assigns it.
            entry = null;
            // The same size limit that TryLoad checks on the file before reading
            // it.
            if (!JsonRead.TryParseDocument(json, TrailLimits.MaxPresetJsonBytes, out JsonDocument document, out error))
            {
                return false;
            }
            using (document)
            {
                JsonElement root = document.RootElement;
                // A missing, non-integer or different library_schema all fail with the same
                // message, so a file from a newer schema is refused instead of being partly read.
                if (!JsonRead.TryGetInteger(root, "library_schema", out long schema) || schema != CurrentSchema)
                {
                    error = "unsupported library_schema";
                    return false;
                }
                DateTimeOffset? downloadedAt = JsonRead.GetTimestamp(root, "downloaded_at");
                DateTimeOffset? checkedAt = JsonRead.GetTimestamp(root, "last_checked_at");
                if (downloadedAt is null || checkedAt is null)
                {
                    error = "invalid timestamps";
                    return false;
                }
                // Only a JSON true or false is accepted; the string "true" or the number 1 fails.
                if (!root.TryGetProperty("available_online", out JsonElement availableProperty) ||
                    availableProperty.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    error = "available_online must be a boolean";
                    return false;
                }
                if (!JsonRead.TryGetObject(root, "trail", out JsonElement trailElement))
                {
                    error = "'trail' object is missing";
                    return false;
                }
                // Validation of the preset itself is delegated to TryMapTrail with the endpoint
                // policy, and its error is passed on unchanged.
                if (!TrailPresetParser.TryMapTrail(trailElement, policy, out TrailManifest? manifest, out error))
                {
                    return false;
                }
                // Keeps entries keyed by their directory: a preset.json with id 42 copied into
                // trails\17 is rejected.
                if (manifest.Id != expectedId)
                {
                    error = "preset id does not match its directory";
                    return false;
                }
                entry = new TrailLibraryEntry(
                    manifest, downloadedAt.Value, checkedAt.Value, availableProperty.ValueKind == JsonValueKind.True);
                // error is empty exactly when the method returns true.
                error = "";
                return true;
            }
        }
    }

    /// <summary>
    /// The application's own preset library below <c>library\trails\</c>:
    /// <c>library\trails\{id}\preset.json</c>. <see cref="Commit"/> writes entries, and
    /// <see cref="ListEntries"/> reads them from the directory names on disk.
    /// </summary>
    public sealed class TrailLibraryStore
    {
        /// <summary>Directory name beneath the library directory.</summary>
        public const string TrailsDirectoryName = "trails";

        /// <summary><c>preset.json</c>, written atomically; no sidecar exists here.</summary>
        public const string PresetFileName = "preset.json";

        /// <summary>
        /// Absolute path of the trails directory, fixed at construction; every per-id directory is
        /// built from it.
        /// </summary>
        private readonly string _trailsRoot;
        private readonly IClock _clock;
        private readonly ApiEndpointPolicy _policy;

        /// <summary>
        /// paths and clock are required; a missing policy falls back to
        /// ApiEndpointPolicy.Production. GetFullPath makes the root absolute before any id is
        /// appended.
        /// </summary>
        public TrailLibraryStore(IAppPaths paths, IClock clock, ApiEndpointPolicy? policy = null)
        {
            if (paths is null) { throw new ArgumentNullException(nameof(paths)); }
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _policy = policy ?? ApiEndpointPolicy.Production;
            _trailsRoot = Path.Combine(Path.GetFullPath(paths.LibraryDir), TrailsDirectoryName);
        }

        /// <summary><c>library\trails</c> itself.</summary>
        public string TrailsRoot => _trailsRoot;

        /// <summary>Throws for an id that could not be a preset id (1–10 digits).</summary>
        public string GetTrailDirectory(long id)
        {
            if (!LibraryPaths.IsValidId(id))
            {
                throw new ArgumentOutOfRangeException(nameof(id), "Trail id must be between 1 and 9999999999.");
            }
            // The directory name is the id in invariant-culture decimal, e.g. id 1234 gives
            // trails\1234; the result is passed through LibraryPaths.EnsureInside with the root.
            return LibraryPaths.EnsureInside(_trailsRoot, Path.Combine(_trailsRoot, id.ToString(CultureInfo.InvariantCulture)));
        }

        public bool TryGet(long id, [NotNullWhen(true)] out TrailLibraryEntry? entry) => TryGet(id, out entry, out _);

        public bool TryGet(long id, [NotNullWhen(true)] out TrailLibraryEntry? entry, out string problem)
        {
            entry = null;
            // Checking the id here turns an invalid id into a problem string instead of the
            // exception GetTrailDirectory would throw inside TryLoad.
            if (!LibraryPaths.IsValidId(id))
            {
                problem = "invalid id";
                return false;
            }
            return TryLoad(id, out entry, out problem);
        }

        /// <summary>
        /// Every entry below <c>library\trails</c>, newest download first: a broken or unexpected
        /// entry becomes a <see cref="LibraryProblem">problem</see> instead of an exception.
        /// </summary>
        public TrailLibraryListing ListEntries()
        {
            List<TrailLibraryEntry> entries = [];
            List<LibraryProblem> problems = [];
            string[] directories;
            try
            {
                // A root that does not exist yet, for example before the first Commit, gives an
                // empty listing with no problems.
                directories = Directory.Exists(_trailsRoot) ? Directory.GetDirectories(_trailsRoot) : [];
            }
            catch (Exception ex) when (IsIoException(ex))
            {
                // A failure to enumerate the root is reported as a single problem with an empty
                // name, and the listing is returned empty.
                problems.Add(new LibraryProblem("", $"trail library cannot be read: {ex.Message}"));
                return new TrailLibraryListing(entries, problems);
            }
            // Ordinal order keeps the problem list in a stable order from one call to the next.
            foreach (string directory in directories.OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(directory);
                // Names starting with a dot are skipped silently: they produce neither an entry
                // nor a problem.
                if (name.Length > 0 && name[0] == '.')
                {
                    continue;
                }
                if (!LibraryPaths.TryParseDirectoryName(name, out long id))
                {
                    problems.Add(new LibraryProblem(name, "unexpected directory name"));
                    continue;
                }
                if (TryLoad(id, out TrailLibraryEntry? entry, out string problem))
                {
                    entries.Add(entry);
                }
                else
                {
                    problems.Add(new LibraryProblem(name, problem));
                }
            }
            // Newest DownloadedAt first, ties broken by ascending Id: two entries downloaded at
            // the same instant with ids 5 and 3 are listed 3, then 5.
            return new TrailLibraryListing(
                entries.OrderByDescending(e => e.DownloadedAt).ThenBy(e => e.Id).ToList(), problems);
        }

        /// <summary>
        /// Writes a preset the download verification has accepted. An entry that already
        /// existed keeps its <c>downloaded_at</c> unless the version changes.
        /// </summary>
        public TrailLibraryEntry Commit(TrailManifest manifest)
        {
            if (manifest is null) { throw new ArgumentNullException(nameof(manifest)); }
            // Throws for an invalid id before anything is read or written.
            string directory = GetTrailDirectory(manifest.Id);
            // The result is ignored: a missing or broken existing entry is simply treated as new.
            TryLoad(manifest.Id, out TrailLibraryEntry? existing, out _);
            // One clock reading feeds both timestamps, so a fresh entry has equal downloaded_at
            // and last_checked_at.
            DateTimeOffset now = _clock.UtcNow;
            // Ordinal version comparison: an existing "1.2" committed again as "1.2" keeps its
            // original downloaded_at, but "1.3" resets it to now.
            bool sameVersion = existing is not null && string.Equals(existing.Version, manifest.Version, StringComparison.Ordinal);
            TrailLibraryEntry entry = new(manifest,
                downloadedAt: sameVersion ? existing!.DownloadedAt : now, lastCheckedAt: now, availableOnline: true);
            Write(directory, entry, $"store trail {manifest.Id}");
            return entry;
        }

        /// <summary>Sets <c>available_online</c> to false and refreshes <c>last_checked_at</c>.</summary>
        public bool MarkUnavailableOnline(long id) => UpdateFlags(id, availableOnline: false);

        /// <summary>Refreshes <c>last_checked_at</c> after a successful check.</summary>
        public bool MarkChecked(long id) => UpdateFlags(id, availableOnline: true);

        /// <summary>Removes a preset's directory from the library.</summary>
        public bool Remove(long id)
        {
            // An invalid id returns false here rather than throwing from GetTrailDirectory.
            if (!LibraryPaths.IsValidId(id))
            {
                return false;
            }
            string directory = GetTrailDirectory(id);
            if (!Directory.Exists(directory))
            {
                return false;
            }
            // A linked directory is deleted without recursion, so the files behind the link are
            // not walked or deleted.
            if ((new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(directory, recursive: false);
                return true;
            }
            // This delete is outside the try below, so a failure to remove preset.json propagates
            // to the caller.
            string file = Path.Combine(directory, PresetFileName);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            try
            {
                // Failures of the recursive delete are swallowed, and the method still returns
                // true.
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception ex) when (IsIoException(ex))
            {
                // A leftover directory is reported by ListEntries.
            }
            return true;
        }

        /// <summary>
        /// Goes through TryGet, so a missing or unreadable entry returns false and writes nothing;
        /// otherwise the loaded entry is rewritten with the current time and the given flag via
        /// With.
        /// </summary>
        private bool UpdateFlags(long id, bool availableOnline)
        {
            if (!TryGet(id, out TrailLibraryEntry? existing))
            {
                return false;
            }
            Write(GetTrailDirectory(id), existing.With(_clock.UtcNow, availableOnline), $"update trail {id}");
            return true;
        }

        /// <summary>
        /// Any I/O failure, including the link refusal below, is rethrown as an IOException whose
        /// message starts with the what text, e.g. "Could not update trail 12: …".
        /// </summary>
        private static void Write(string directory, TrailLibraryEntry entry, string what)
        {
            try
            {
                DirectoryInfo info = new(directory);
                // The link check runs only on an existing directory; for a new id, CreateDirectory
                // makes it.
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("trail directory is a link or junction");
                }
                Directory.CreateDirectory(directory);
                AtomicFile.WriteAllBytes(Path.Combine(directory, PresetFileName), TrailLibrarySerializer.Write(entry));
            }
            catch (Exception ex) when (IsIoException(ex))
            {
                throw new IOException($"Could not {what}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Parse errors and I/O errors alike mark an entry broken. <paramref name="problem"/> is
        /// empty exactly when the entry could be read.
        /// </summary>
        private bool TryLoad(long id, [NotNullWhen(true)] out TrailLibraryEntry? entry, out string problem)
        {
            // Checks run from cheapest to most expensive and each sets its own problem.
            // GetTrailDirectory's ArgumentOutOfRangeException is not among the caught types;
            // TryGet and Commit validate or resolve the id before calling here.
            entry = null;
            try
            {
                string directory = GetTrailDirectory(id);
                DirectoryInfo info = new(directory);
                if (!info.Exists)
                {
                    problem = "not in the library";
                    return false;
                }
                // A directory that is a link or junction is refused rather than read through.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    problem = "directory is a link or junction";
                    return false;
                }
                FileInfo presetFile = new(Path.Combine(directory, PresetFileName));
                if (!presetFile.Exists)
                {
                    problem = "preset.json is missing";
                    return false;
                }
                if ((presetFile.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    problem = "preset.json is a link";
                    return false;
                }
                // Size is checked from file metadata so an oversized file is never loaded into
                // memory; TryRead applies the same limit to the bytes.
                if (presetFile.Length > TrailLimits.MaxPresetJsonBytes)
                {
                    problem = "preset.json is too large";
                    return false;
                }
                // The id from the directory is passed as expectedId, so the file must describe the
                // preset its directory is named for.
                if (!TrailLibrarySerializer.TryRead(File.ReadAllBytes(presetFile.FullName), id, _policy, out entry, out string error))
                {
                    problem = $"preset.json is invalid: {error}";
                    return false;
                }
            }
            catch (Exception ex) when (IsIoException(ex))
            {
                // Covers, among others, a file removed or locked between the Exists check and
                // ReadAllBytes.
                problem = $"cannot be read: {ex.Message}";
                return false;
            }
            problem = "";
            return true;
        }

        /// <summary>
        /// The exception types treated as I/O failures throughout the store; any other exception
        /// propagates.
        /// </summary>
        private static bool IsIoException(Exception ex) =>
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException;
    }
}

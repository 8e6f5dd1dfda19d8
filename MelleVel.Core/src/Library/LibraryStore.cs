/*
 * Keeps downloaded cursor pairs on disk, one directory per numeric ID under the pairs root, each
 * holding a manifest and the PNG files it names. Commit checks supplied images against a
 * PairManifest, writes each image not already present with a matching hash through AtomicFile, and
 * writes the manifest last. ListEntries and TryGet both go through TryLoad, which reports a
 * directory with a missing, oversized or invalid manifest, or a missing or wrong-sized image, as a
 * problem rather than an entry. Remove renames a pair to a hidden trash name before deleting it.
 * File system errors matched by IsIoException become problems or false results on read paths and a
 * wrapped IOException in Commit.
 */
namespace MelleVel.Core.Library;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

/// <summary>
/// The pair library: one directory per pair, named by its numeric ID.
///
/// Every file is written atomically and the manifest is written last. A pair stays usable offline;
/// only the availableOnline flag distinguishes "current" from "last seen still online".
/// </summary>
public sealed class LibraryStore
{
    private const string ManifestFileName = "manifest.json";
    /// <summary>
    /// Manifests larger than this are reported as too large before any bytes are read, which bounds
    /// the File.ReadAllBytes call in TryLoad.
    /// </summary>
    private const int MaxManifestBytes = 256 * 1024;
    /// <summary>
    /// Upper bound for one cursor PNG, 4 MiB or 4,194,304 bytes, enforced both when an image is
    /// read back and when Commit accepts supplied images.
    /// </summary>
    private const int MaxImageBytes = 4 * 1024 * 1024;

    private readonly string _pairsRoot;
    private readonly IClock _clock;
    private readonly ApiEndpointPolicy _policy;

    public LibraryStore(IAppPaths paths, IClock clock, ApiEndpointPolicy? policy = null)
    {
        _ = paths ?? throw new ArgumentNullException(nameof(paths));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Without an explicit policy the production policy is used; it is handed to the manifest
        // reader on every load.
        _policy = policy ?? ApiEndpointPolicy.Production;
        _pairsRoot = LibraryPaths.PairsRoot(paths);
    }

    /// <summary>The absolute path of the pair root.</summary>
    public string PairsRoot => _pairsRoot;

    // ---------------------------------------------------------------------
    // Listing
    // ---------------------------------------------------------------------

    /// <summary>Lists all valid pairs, newest first by download time, with tolerant error handling.</summary>
    public LibraryListing ListEntries()
    {
        var entries = new List<LibraryEntry>();
        var problems = new List<LibraryProblem>();

        string[] directories;
        try
        {
            // A missing pairs root is not an error; the listing is then simply empty.
            directories = Directory.Exists(_pairsRoot) ? Directory.GetDirectories(_pairsRoot) : System.Array.Empty<string>();
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // An unreadable root ends the listing at once with a single problem whose directory
            // name is empty, and no entries.
            problems.Add(new LibraryProblem(string.Empty, "library cannot be read: " + ex.Message));
            return new LibraryListing(entries, problems);
        }

        // Ordinal sorting makes the order of reported problems repeatable; entries are sorted
        // again afterwards.
        foreach (var directory in directories.OrderBy(d => d, System.StringComparer.Ordinal))
        {
            var name = Path.GetFileName(directory);
            // Skipping dot-prefixed names keeps the .trash- directories created by Remove out of
            // both entries and problems.
            if (name.Length > 0 && name[0] == '.')
            {
                continue; // hidden/trash directories
            }
            // Any other name that does not parse as an ID is reported rather than silently
            // ignored.
            if (!LibraryPaths.TryParseDirectoryName(name, out var id))
            {
                problems.Add(new LibraryProblem(name, "unexpected directory name"));
                continue;
            }
            if (TryLoad(id, out var entry, out var problem))
            {
                entries.Add(entry);
            }
            else
            {
                problems.Add(new LibraryProblem(name, problem));
            }
        }

        // Newest download first, with ties broken by ascending ID: entries with IDs 7 and 3
        // downloaded at 10:00 and ID 1 at 09:00 list as 3, 7, 1.
        var ordered = entries
            .OrderByDescending(e => e.DownloadedAt)
            .ThenBy(e => e.Id)
            .ToList();
        return new LibraryListing(ordered, problems);
    }

    /// <summary>Reads one pair's manifest, validating it and the image files it references.</summary>
    public bool TryGet(long id, [NotNullWhen(true)] out LibraryEntry? entry)
    {
        // Overload that discards the problem text.
        return TryGet(id, out entry, out _);
    }

    public bool TryGet(long id, [NotNullWhen(true)] out LibraryEntry? entry, out string? problem)
    {
        entry = null;
        // TryLoad does not check the ID itself, so the public entry points reject invalid IDs
        // before a directory path is built for them.
        if (!LibraryPaths.IsValidId(id))
        {
            problem = "invalid id";
            return false;
        }
        return TryLoad(id, out entry, out problem);
    }

    /// <summary>The full path of one cursor PNG inside a pair (the file may be missing).</summary>
    public string GetImagePath(long id, CursorRole role, string sha256)
    {
        var directory = LibraryPaths.PairDirectory(_pairsRoot, id);
        // The ID and hash are not validated here; TryReadImage checks both before calling this.
        return LibraryPaths.EnsureInside(directory, Path.Combine(directory, LibraryPaths.ImageFileName(role, sha256)));
    }

    /// <summary>Returns a cursor image's bytes if the file is present and its hash matches.</summary>
    public bool TryReadImage(long id, CursorRole role, string sha256,
        [NotNullWhen(true)] out byte[]? png)
    {
        png = null;
        // An invalid ID, a hash that is not 64 lowercase hex characters, or an undefined role
        // value such as (CursorRole)99 all give false without touching the disk.
        if (!LibraryPaths.IsValidId(id) || !Sha256Hex.IsValid(sha256) || !System.Enum.IsDefined(typeof(CursorRole), role))
        {
            return false;
        }
        try
        {
            var info = new FileInfo(GetImagePath(id, role, sha256));
            // Size checks come before reading, so empty or oversized files are never loaded and
            // never count as images.
            if (!info.Exists || info.Length <= 0 || info.Length > MaxImageBytes)
            {
                return false;
            }
            var bytes = File.ReadAllBytes(info.FullName);
            // The full hash check makes a file that was truncated or altered after writing look
            // absent instead of being returned.
            if (!Sha256Hex.Matches(bytes, sha256))
            {
                return false;
            }
            png = bytes;
            return true;
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // Read failures are treated the same as absence, so Commit simply rewrites such a
            // file.
            return false;
        }
    }

    /// <summary>Reads one cursor image using the role's hash from an already loaded entry.</summary>
    public bool TryReadImage(LibraryEntry entry, CursorRole role, [NotNullWhen(true)] out byte[]? png)
    {
        _ = entry ?? throw new ArgumentNullException(nameof(entry));
        png = null;
        // A role the entry does not contain gives false with png left null.
        return entry.Cursors.TryGetValue(role, out var cursor) && TryReadImage(entry.Id, role, cursor.Sha256, out png);
    }

    // ---------------------------------------------------------------------
    // Writing
    // ---------------------------------------------------------------------

    /// <summary>
    /// Stores (or replaces) a pair. <paramref name="images"/> must supply a PNG
    /// matching the manifest's byte size and hash for every cursor role in the manifest.
    /// Every file is written atomically; the manifest is written last, so a
    /// pair without manifest is recognised as incomplete.
    /// </summary>
    public LibraryEntry Commit(PairManifest manifest, IReadOnlyDictionary<CursorRole, byte[]> images)
    {
        _ = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _ = images ?? throw new ArgumentNullException(nameof(images));
        // An empty manifest is refused, so a committed pair always has at least one image.
        if (manifest.Cursors.Count == 0)
        {
            throw new ArgumentException("Manifest has no cursors.", nameof(manifest));
        }

        var directory = LibraryPaths.PairDirectory(_pairsRoot, manifest.Id);
        var cursors = new Dictionary<CursorRole, LibraryCursor>();
        // Every manifest role needs a supplied image whose length is non-zero, at most
        // MaxImageBytes, equal to the manifest's byte count, and whose hash matches; images for
        // roles not in the manifest are ignored.
        foreach (var cursor in manifest.Cursors.Values)
        {
            if (!images.TryGetValue(cursor.Role, out var png) || png is null)
            {
                throw new ArgumentException($"No image supplied for role {cursor.Role}.", nameof(images));
            }
            if (png.Length == 0 || png.Length > MaxImageBytes || png.Length != cursor.Image.Bytes)
            {
                throw new ArgumentException($"Image size for role {cursor.Role} does not match the manifest.", nameof(images));
            }
            if (!Sha256Hex.Matches(png, cursor.Image.Sha256))
            {
                throw new ArgumentException($"Image hash for role {cursor.Role} does not match the manifest.", nameof(images));
            }
            cursors[cursor.Role] = new LibraryCursor(
                cursor.Role,
                cursor.Image.Sha256,
                png.Length,
                cursor.Image.Width,
                cursor.Image.Height,
                cursor.Hotspot);
        }

        // The previous entry, if it still loads cleanly, decides whether the download time is kept
        // and what RollBack cleans back to.
        var existing = TryLoad(manifest.Id, out var existingEntry, out _) ? existingEntry : null;
        var now = _clock.UtcNow;
        // DownloadedAt keeps the old value only when the role set, every hash and every hotspot
        // are unchanged; otherwise it and the second timestamp are both set to now.
        var entry = new LibraryEntry(
            manifest.Id,
            manifest.Version,
            manifest.Name,
            manifest.NameEn,
            manifest.Collection,
            manifest.PageUrl,
            cursors,
            existing != null && HasSameContent(existing, cursors) ? existing.DownloadedAt : now,
            now,
            availableOnline: true);

        try
        {
            var directoryInfo = new DirectoryInfo(directory);
            // A pair directory that is a reparse point is refused before anything is written into
            // it.
            if (directoryInfo.Exists && (directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("pair directory is a link or junction");
            }
            Directory.CreateDirectory(directory);
            foreach (var cursor in cursors.Values)
            {
                // An image already on disk with the right hash is not rewritten, so refreshing an
                // unchanged pair only rewrites the manifest.
                if (!TryReadImage(manifest.Id, cursor.Role, cursor.Sha256, out _))
                {
                    AtomicFile.WriteAllBytes(GetImagePath(manifest.Id, cursor.Role, cursor.Sha256), images[cursor.Role]);
                }
            }
            // Writing the manifest after all images means an interruption leaves either the
            // previous manifest, whose images have not been deleted yet, or no manifest, which
            // TryLoad reports as an interrupted download.
            AtomicFile.WriteAllBytes(Path.Combine(directory, ManifestFileName), LibraryManifestSerializer.Write(entry));
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // For an existing pair, new images its old entry does not reference are deleted; for a
            // new pair, a directory still lacking a manifest is removed; the original error is
            // then wrapped with the pair ID.
            RollBack(directory, existing);
            throw new IOException("Could not store pair " + manifest.Id + ": " + ex.Message, ex);
        }

        // Images from an earlier version and stray temp files are deleted only once the new
        // manifest is in place.
        DeleteUnreferencedFiles(directory, entry);
        return entry;
    }

    /// <summary>
    /// Removes a pair by moving it into a library-internal trash directory first
    /// (explicit user action; an operation interrupted between move and recursive delete leaves a hidden
    /// trash directory that the next sweep removes).
    /// </summary>
    public bool Remove(long id)
    {
        if (!LibraryPaths.IsValidId(id))
        {
            return false;
        }
        var directory = LibraryPaths.PairDirectory(_pairsRoot, id);
        if (!Directory.Exists(directory))
        {
            return false;
        }
        // The GUID gives each removal a unique dot-prefixed name that ListEntries skips and
        // PurgeTrash matches.
        var trash = Path.Combine(_pairsRoot, ".trash-" + System.Guid.NewGuid().ToString("N"));
        try
        {
            // Renaming first makes the pair vanish from the library in one step, before the slower
            // recursive delete.
            Directory.Move(directory, trash);
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // If the rename fails, the directory is deleted in place instead.
            Directory.Delete(directory, recursive: true);
            return true;
        }
        // Also clears trash directories left behind by earlier interrupted removals.
        PurgeTrash();
        return true;
    }

    /// <summary>Records that the pair was not returned by the current online API ("last seen still online" wording in the UI).</summary>
    public bool MarkUnavailableOnline(long id)
    {
        return UpdateFlags(id, availableOnline: false);
    }

    /// <summary>Records that the pair was returned by the current online API again.</summary>
    public bool MarkChecked(long id)
    {
        return UpdateFlags(id, availableOnline: true);
    }

    /// <summary>
    /// Returns false when the pair does not load; otherwise only the manifest is rewritten with the
    /// current time and the new flag, images are untouched, and write errors reach the caller.
    /// </summary>
    private bool UpdateFlags(long id, bool availableOnline)
    {
        if (!TryGet(id, out var entry))
        {
            return false;
        }
        var updated = entry.With(_clock.UtcNow, availableOnline);
        var path = Path.Combine(LibraryPaths.PairDirectory(_pairsRoot, id), ManifestFileName);
        AtomicFile.WriteAllBytes(path, LibraryManifestSerializer.Write(updated));
        return true;
    }

    // ---------------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------------

    private bool TryLoad(long id, [NotNullWhen(true)] out LibraryEntry? entry, out string? problem)
    {
        entry = null;
        try
        {
            var directory = LibraryPaths.PairDirectory(_pairsRoot, id);
            var directoryInfo = new DirectoryInfo(directory);
            if (!directoryInfo.Exists)
            {
                problem = "not in the library";
                return false;
            }
            // A linked directory is reported as a problem rather than followed.
            if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                problem = "directory is a link or junction";
                return false;
            }
            var manifestPath = Path.Combine(directory, ManifestFileName);
            var manifestInfo = new FileInfo(manifestPath);
            if (!manifestInfo.Exists)
            {
                problem = ManifestFileName + " is missing (interrupted download)";
                return false;
            }
            if (manifestInfo.Length > MaxManifestBytes)
            {
                problem = ManifestFileName + " is too large";
                return false;
            }
            // The reader receives the expected ID and the endpoint policy along with the raw
            // bytes.
            if (!LibraryManifestSerializer.TryRead(File.ReadAllBytes(manifestInfo.FullName), id, _policy,
                out var loaded, out var parseProblem))
            {
                problem = ManifestFileName + " is invalid: " + parseProblem;
                return false;
            }
            // Images are only checked for presence and exact size here, not hashed; the hash is
            // verified when an image is read through TryReadImage.
            foreach (var cursor in loaded.Cursors.Values)
            {
                var path = GetImagePath(id, cursor.Role, cursor.Sha256);
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    problem = "image file for '" + CursorRoles.ApiKey(cursor.Role) + "' is missing";
                    return false;
                }
                if (info.Length != cursor.Bytes)
                {
                    problem = "image file for '" + CursorRoles.ApiKey(cursor.Role) + "' has the wrong size";
                    return false;
                }
            }
            entry = loaded;
            // Success reports an empty problem string, not null.
            problem = string.Empty;
            return true;
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            problem = "cannot be read: " + ex.Message;
            entry = null;
            return false;
        }
    }

    /// <summary>
    /// Compares the role count, then per role the hash and hotspot; byte size and dimensions are
    /// not compared.
    /// </summary>
    private static bool HasSameContent(LibraryEntry existing, Dictionary<CursorRole, LibraryCursor> cursors)
    {
        if (existing.Cursors.Count != cursors.Count)
        {
            return false;
        }
        foreach (var cursor in cursors.Values)
        {
            if (!existing.Cursors.TryGetValue(cursor.Role, out var old) ||
                !string.Equals(old.Sha256, cursor.Sha256, System.StringComparison.Ordinal) ||
                !old.Hotspot.Equals(cursor.Hotspot))
            {
                return false;
            }
        }
        return true;
    }

    private void RollBack(string directory, LibraryEntry? existing)
    {
        try
        {
            // With no previous entry, a directory that already holds a manifest is left as it is.
            if (existing != null)
            {
                DeleteUnreferencedFiles(directory, existing);
            }
            else if (Directory.Exists(directory) && !File.Exists(Path.Combine(directory, ManifestFileName)))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // Best effort: incomplete pairs are flagged in the listing.
        }
    }

    /// <summary>Deletes files in the pair directory that <paramref name="entry"/> no longer references (old refresh images, stray temp files).</summary>
    private static void DeleteUnreferencedFiles(string directory, LibraryEntry entry)
    {
        // Kept names come from the entry's cursors; any other file that looks like an image or an
        // AtomicFile temp name is deleted, while the manifest and unrelated files stay.
        var keep = new HashSet<string>(entry.Cursors.Values.Select(c => c.FileName), System.StringComparer.Ordinal);
        try
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                var name = Path.GetFileName(file);
                if ((LibraryPaths.IsImageFileName(name) || AtomicFile.IsTempFileName(name)) && !keep.Contains(name))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex) when (IsIoException(ex))
                    {
                        // Leftover files are tolerated.
                    }
                }
            }
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // Leftover files are tolerated.
        }
    }

    private void PurgeTrash()
    {
        try
        {
            // Only directories matching the .trash- pattern are touched, and each failure is
            // skipped on its own so one locked directory does not stop the rest.
            foreach (var directory in Directory.GetDirectories(_pairsRoot, ".trash-*"))
            {
                try
                {
                    Directory.Delete(directory, recursive: true);
                }
                catch (Exception ex) when (IsIoException(ex))
                {
                    // Best effort.
                }
            }
        }
        catch (Exception ex) when (IsIoException(ex))
        {
            // Best effort.
        }
    }

    /// <summary>The exception types file system and OS access can legitimately throw; everything else is a programming error and propagates.</summary>
    private static bool IsIoException(Exception ex)
    {
        return ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException;
    }
}

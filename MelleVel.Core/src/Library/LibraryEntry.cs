using System;
using System.Collections.Generic;
using MelleVel.Core.Api;

namespace MelleVel.Core.Library
{
    /// <summary>
    /// The whole <c>manifest.json</c> of one library pair.
    ///
    /// The cursor map is keyed by <see cref="CursorRole"/> so an unknown API key never reaches an applier, and
    /// it is read-only to consumers.
    ///
    /// <c>AvailableOnline</c> is the result of the last online check and <c>LastCheckedAt</c> is the time
    /// of that check.
    /// </summary>
    public sealed class LibraryEntry
    {
        /// <summary>Creates a validated entry. Everything must already be the checked shape.</summary>
        public LibraryEntry(
            long id,
            string version,
            string name,
            string nameEn,
            CollectionInfo collection,
            string pageUrl,
            IReadOnlyDictionary<CursorRole, LibraryCursor> cursors,
            DateTimeOffset downloadedAt,
            DateTimeOffset lastCheckedAt,
            bool availableOnline)
        {
            Id = id;
            // Name and NameEn default to empty while Version and Cursors are required; Collection
            // and PageUrl may stay null.
            Version = version ?? throw new System.ArgumentNullException(nameof(version));
            Name = name ?? "";
            NameEn = nameEn ?? "";
            Collection = collection;
            PageUrl = pageUrl;
            Cursors = cursors ?? throw new System.ArgumentNullException(nameof(cursors));
            DownloadedAt = downloadedAt;
            LastCheckedAt = lastCheckedAt;
            AvailableOnline = availableOnline;
        }

        /// <summary>The decimal pair id; also the directory name.</summary>
        public long Id { get; }

        /// <summary>Validated version string.</summary>
        public string Version { get; }

        /// <summary>Display name.</summary>
        public string Name { get; }

        /// <summary>English display name.</summary>
        public string NameEn { get; }

        /// <summary>The pair's collection, or null when it has none.</summary>
        public CollectionInfo Collection { get; }

        /// <summary>Page URL, or null when the manifest omitted it.</summary>
        public string PageUrl { get; }

        /// <summary>The roles this pair actually stores and applies, keyed by role.</summary>
        public IReadOnlyDictionary<CursorRole, LibraryCursor> Cursors { get; }

        /// <summary>First time these bytes were stored here.</summary>
        public DateTimeOffset DownloadedAt { get; }

        /// <summary>Last time the pair was checked online.</summary>
        public DateTimeOffset LastCheckedAt { get; }

        /// <summary>Last check result.</summary>
        public bool AvailableOnline { get; }

        /// <summary>A copy with the two availability fields replaced and everything else untouched.</summary>
        internal LibraryEntry With(DateTimeOffset lastCheckedAt, bool availableOnline)
            => new LibraryEntry(Id, Version, Name, NameEn, Collection, PageUrl, Cursors, DownloadedAt, lastCheckedAt, availableOnline);
    }

    /// <summary>
    /// Why one directory's pair was not loaded.
    /// </summary>
    public sealed class LibraryProblem
    {
        /// <summary>Creates a problem for one directory.</summary>
        public LibraryProblem(string directoryName, string reason)
        {
            // Null inputs become empty strings so ToString never prints "null" pieces.
            DirectoryName = directoryName ?? "";
            Reason = reason ?? "";
        }

        /// <summary>The scanned directory's own name.</summary>
        public string DirectoryName { get; }

        /// <summary>Why it was skipped. Diagnostic text, not a stable enum.</summary>
        public string Reason { get; }

        /// <summary>DirectoryName then Reason; for logging only.</summary>
        public override string ToString()
            => DirectoryName + ": " + Reason;
    }

    /// <summary>
    /// What a full local scan found: the pairs that loaded and the problems with directories that did not.
    /// </summary>
    public sealed class LibraryListing
    {
        /// <summary>Creates a listing; both parameters are required to be non-null.</summary>
        public LibraryListing(IReadOnlyList<LibraryEntry> entries, IReadOnlyList<LibraryProblem> problems)
        {
            Entries = entries ?? throw new System.ArgumentNullException(nameof(entries));
            Problems = problems ?? throw new System.ArgumentNullException(nameof(problems));
        }

        /// <summary>Loaded pairs.</summary>
        public IReadOnlyList<LibraryEntry> Entries { get; }

        /// <summary>Skipped directories; never null, possibly empty.</summary>
        public IReadOnlyList<LibraryProblem> Problems { get; }
    }
}

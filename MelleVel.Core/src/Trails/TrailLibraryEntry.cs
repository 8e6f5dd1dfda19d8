using System;
using MelleVel.Core.Api;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// One trail we have on disk, as shown in the Library view: the
    /// manifest we understood, when we put it there, and whether the server
    /// still lists it.
    /// </summary>
    public sealed class TrailLibraryEntry
    {
        public TrailLibraryEntry(
            TrailManifest manifest,
            DateTimeOffset downloadedAt,
            DateTimeOffset lastCheckedAt,
            bool availableOnline)
        {
            // Id, Version and Name read through Manifest, so it must never be null.
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            // Both times are stored in UTC whatever offset the caller gives.
            DownloadedAt = downloadedAt.ToUniversalTime();
            LastCheckedAt = lastCheckedAt.ToUniversalTime();
            AvailableOnline = availableOnline;
        }

        public TrailManifest Manifest { get; }

        public long Id => Manifest.Id;
        public string Version => Manifest.Version;
        public string Name => Manifest.Name;

        /// <summary>When this trail was first downloaded to this machine.</summary>
        public DateTimeOffset DownloadedAt { get; }

        /// <summary>When a refresh last asked the server about this trail.</summary>
        public DateTimeOffset LastCheckedAt { get; }

        /// <summary>
        /// Whether the server's catalog still lists this trail. False means
        /// "kept on this PC" — we can apply it and we show it, but the
        /// catalog no longer offers it.
        /// </summary>
        public bool AvailableOnline { get; }

        /// <summary>
        /// Only the check time and the online flag change; DownloadedAt stays the first-download
        /// time across refreshes.
        /// </summary>
        internal TrailLibraryEntry With(DateTimeOffset lastCheckedAt, bool availableOnline) =>
            new TrailLibraryEntry(Manifest, DownloadedAt, lastCheckedAt, availableOnline);
    }
}

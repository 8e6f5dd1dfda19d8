namespace MelleVel.Core.Library;

using System;
using System.Threading;
using System.Threading.Tasks;
using MelleVel.Core.Api;

/// <summary>
/// Where the pair of a <see cref="PairAcquireResult"/> came from.
/// </summary>
public enum PairOrigin
{
    /// <summary>No data is available (invalid ID, or the online lookup failed and the pair is not in the library).</summary>
    None,

    /// <summary>The manifest was fetched from the catalogue API just now and all images were downloaded and stored. The pair is current as of now.</summary>
    Online,

    /// <summary>
    /// The catalogue API could not return a current answer (offline, temporarily down, rate-limited),
    /// or the download could not be completed, but the pair was already in the library and is used from there.
    /// </summary>
    LibraryOffline,

    /// <summary>
    /// The online API no longer returns this pair, but an earlier download is still used from the library.
    /// Wording in the UI: "last seen still online".
    /// </summary>
    LibraryRemovedOnline,
}

/// <summary>
/// Result of online lookup/downloading plus library fallback for one pair ID.
/// </summary>
public sealed class PairAcquireResult
{
    internal PairAcquireResult(PairOrigin origin, LibraryEntry? entry, ApiStatus apiStatus,
        PairDownloadStatus? downloadStatus, string message, TimeSpan? retryAfter)
    {
        Origin = origin;
        Entry = entry;
        ApiStatus = apiStatus;
        DownloadStatus = downloadStatus;
        Message = message;
        RetryAfter = retryAfter;
    }

    /// <summary>Where the pair came from.</summary>
    public PairOrigin Origin { get; }

    /// <summary>The pair to apply and display; <c>null</c> exactly when <see cref="Origin"/> is <see cref="PairOrigin.None"/>.</summary>
    public LibraryEntry? Entry { get; }

    /// <summary>True when the pair is served from the library because the online lookup or download failed.</summary>
    public bool IsOffline => Origin == PairOrigin.LibraryOffline;

    /// <summary>True when an entry is available (any origin but <see cref="PairOrigin.None"/>).</summary>
    public bool Success => Entry != null;

    /// <summary>The outcome of the API call that was attempted.</summary>
    public ApiStatus ApiStatus { get; }

    /// <summary>Non-<c>null</c> when a manifest was fetched and a download was attempted.</summary>
    public PairDownloadStatus? DownloadStatus { get; }

    /// <summary>An English operator/log diagnostic; empty on success.</summary>
    public string Message { get; }

    /// <summary>Copied from the API's <c>Retry-After</c> on rate limiting, so the caller can show when another attempt is allowed.</summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>
/// Online lookup with automatic library fallback for a pair ID.
/// </summary>
public sealed class PairProvider
{
    private readonly MelleVelApiClient _api;
    private readonly PairDownloader _downloader;
    private readonly LibraryStore _library;

    public PairProvider(MelleVelApiClient api, PairDownloader downloader, LibraryStore library)
    {
        _api = api ?? throw new System.ArgumentNullException(nameof(api));
        _downloader = downloader ?? throw new System.ArgumentNullException(nameof(downloader));
        _library = library ?? throw new System.ArgumentNullException(nameof(library));
    }

    /// <summary>
    /// Fetches the pair online and stores it; if the API cannot answer (offline / maintenance /
    /// rate limited / unreachable), serves an already-downloaded pair from the library instead
    /// and labels it accordingly.
    ///
    /// Check <see cref="PairAcquireResult.Success"/> first, then <see cref="PairAcquireResult.Origin"/>
    /// to display "Current" vs. the appropriate library wording, and <see cref="PairAcquireResult.DownloadStatus"/>
    /// when an online manifest could not be fully verified/stored.
    /// </summary>
    public async Task<PairAcquireResult> GetPairAsync(long id, string lang, CancellationToken cancellationToken)
    {
        var api = await _api.GetPairAsync(id, lang, cancellationToken).ConfigureAwait(false);
        if (api.IsOk)
        {
            // Value is non-null whenever IsOk holds.
            var download = await _downloader.DownloadAsync(api.Value!, cancellationToken).ConfigureAwait(false);
            if (download.IsStored)
            {
                return new PairAcquireResult(PairOrigin.Online, download.Entry, api.Status, download.Status,
                    string.Empty, null);
            }
            // The manifest was available online, but (part of) the image set could not be stored.
            // Fall back to an older local copy if there is one; the caller can still show which
            // download step failed via the status.
            return FromLibrary(id, PairOrigin.LibraryOffline, api.Status, download.Status, download.Message, null);
        }

        if (api.Status == ApiStatus.Invalid)
        {
            // A malformed ID is a caller problem; the library cannot hold it anyway.
            return new PairAcquireResult(PairOrigin.None, null, api.Status, null, api.Message, null);
        }

        // The stored copy is still served; only its flag changes.
        if (api.Status == ApiStatus.NotFound)
        {
            // The catalogue no longer lists this pair. Keep the local copy but mark it as
            // no longer available online. A bookkeeping failure must not break use of the stored pair.
            try
            {
                // A missing local pair just returns false here; FromLibrary then yields None.
                _library.MarkUnavailableOnline(id);
            }
            catch (System.IO.IOException)
            {
                // Read-only media etc.: the flag stays as it was.
            }
            catch (System.UnauthorizedAccessException)
            {
                // Read-only media etc.: the flag stays as it was.
            }
            return FromLibrary(id, PairOrigin.LibraryRemovedOnline, api.Status, null, api.Message, null);
        }

        // Online refresh unavailable: fall back to the library. A 429's Retry-After is carried
        // in the result so the caller can explain when to retry.
        return FromLibrary(id, PairOrigin.LibraryOffline, api.Status, null, api.Message, api.RetryAfter);
    }

    /// <summary>Serves <paramref name="id"/> from the library, or reports "not available".</summary>
    private PairAcquireResult FromLibrary(long id, PairOrigin originIfCached, ApiStatus apiStatus,
        PairDownloadStatus? downloadStatus, string message, TimeSpan? retryAfter)
    {
        // Any origin collapses to None when the library has no valid copy, keeping Entry null
        // exactly for None.
        if (!_library.TryGet(id, out var entry))
        {
            return new PairAcquireResult(PairOrigin.None, null, apiStatus, downloadStatus, message, retryAfter);
        }
        return new PairAcquireResult(originIfCached, entry, apiStatus, downloadStatus, message, retryAfter);
    }
}

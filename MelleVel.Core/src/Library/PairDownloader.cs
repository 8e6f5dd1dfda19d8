namespace MelleVel.Core.Library;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

/// <summary>Outcome of <see cref="PairDownloader"/> (and, by mapping, of <see cref="PairProvider"/>).</summary>
public enum PairDownloadStatus
{
    /// <summary>All cursor images were downloaded (or reused), verified and stored; <see cref="PairDownloadResult.Entry"/> is set.</summary>
    Stored,

    /// <summary>
    /// A cursor image request answered a non-200 status. <see cref="PairDownloadResult.FailedRole"/>
    /// tells which one; the message never includes a URL or query string.
    /// </summary>
    BackendError,

    /// <summary>
    /// A cursor image did not match its manifest entry (size or SHA-256).
    /// <see cref="PairDownloadResult.FailedRole"/> tells which one.
    /// </summary>
    IntegrityError,

    /// <summary>An image URL pointed outside the hosts allowed by <see cref="ApiEndpointPolicy"/>, or the fetch was refused.</summary>
    Blocked,

    /// <summary>Network failure or timeout while fetching an image.</summary>
    NetworkError,

    /// <summary>Every file was fetched and verified, but the library could not write it to disk.</summary>
    StorageError,

    /// <summary>An image could not be decoded as a PNG or its dimensions differ from the manifest.</summary>
    InvalidImage,
}

/// <summary>
/// Result of downloading and storing one pair's cursor PNGs. Check <see cref="IsStored"/> / <see cref="Status"/> first;
/// every field is explicit so UI-level code maps statuses to wording and never needs to inspect bodies or exceptions.
/// </summary>
public sealed class PairDownloadResult
{
    internal PairDownloadResult(PairDownloadStatus status, LibraryEntry? entry, string message,
        CursorRole? failedRole, int downloaded, int reused)
    {
        Status = status;
        Entry = entry;
        Message = message;
        FailedRole = failedRole;
        DownloadedImages = downloaded;
        ReusedImages = reused;
    }

    /// <summary>The outcome category.</summary>
    public PairDownloadStatus Status { get; }

    /// <summary>The stored pair; set exactly when <see cref="Status"/> is <see cref="PairDownloadStatus.Stored"/>.</summary>
    public LibraryEntry? Entry { get; }

    /// <summary>An English operator/log diagnostic; empty on success.</summary>
    public string Message { get; }

    /// <summary>Which cursor image the problem refers to, if any.</summary>
    public CursorRole? FailedRole { get; }

    /// <summary>How many images were fetched over the network during this call.</summary>
    public int DownloadedImages { get; }

    /// <summary>How many images were reused from the library instead of fetched.</summary>
    public int ReusedImages { get; }

    /// <summary>Convenience: the pair is on disk and usable.</summary>
    public bool IsStored => Status == PairDownloadStatus.Stored && Entry is not null;
}

/// <summary>
/// Downloads and stores all cursor PNGs of one pair. Every image is hash/dimension/byte-size verified;
/// a local library image that still matches the manifest (for the same pair ID) is reused instead of downloaded again.
/// </summary>
public sealed class PairDownloader
{
    private const string PngMediaType = "image/png";
    private const int MaxDecodeDimension = 1024;

    private readonly IHttpFetcher _fetcher;
    private readonly IPngCodec _png;
    private readonly LibraryStore _library;
    private readonly ApiEndpointPolicy _policy;

    public PairDownloader(IHttpFetcher fetcher, IPngCodec png, LibraryStore library, ApiEndpointPolicy policy)
    {
        _fetcher = fetcher ?? throw new System.ArgumentNullException(nameof(fetcher));
        _png = png ?? throw new System.ArgumentNullException(nameof(png));
        _library = library ?? throw new System.ArgumentNullException(nameof(library));
        _policy = policy ?? throw new System.ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Stores all images of <paramref name="manifest"/>. Nothing is stored unless every role's
    /// image could be obtained and verified: the first failure stops the download and nothing is committed.
    /// </summary>
    public async Task<PairDownloadResult> DownloadAsync(PairManifest manifest, CancellationToken cancellationToken)
    {
        _ = manifest ?? throw new System.ArgumentNullException(nameof(manifest));

        var images = new Dictionary<CursorRole, byte[]>();
        var downloaded = 0;
        var reused = 0;
        // Matches the library's image size limit, so a body the store would reject is never fully
        // downloaded.
        const int imageResponseCap = 4 * 1024 * 1024;

        // Roles are processed in enum order, so the first reported failure is the same on every
        // run.
        foreach (var cursor in manifest.Cursors.Values.OrderBy(c => (int)c.Role))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A cached file is reused only if it also passes the full check, including PNG
            // dimensions.
            if (_library.TryReadImage(manifest.Id, cursor.Role, cursor.Image.Sha256, out var cached) &&
                Verify(cursor, cached, out _, out _))
            {
                images[cursor.Role] = cached;
                reused++;
                continue;
            }

            // Checked before any request so a disallowed host is never contacted.
            if (!_policy.IsAllowed(cursor.Image.Url, out var blocked))
            {
                return Fail(PairDownloadStatus.Blocked, cursor.Role, "image URL rejected: " + blocked, downloaded, reused);
            }

            var fetch = await _fetcher.GetAsync(
                new HttpFetchRequest(cursor.Image.Url, imageResponseCap, PngMediaType, null),
                cancellationToken).ConfigureAwait(false);
            if (fetch.Error == HttpFetchError.Network || fetch.Error == HttpFetchError.Timeout)
            {
                return Fail(PairDownloadStatus.NetworkError, cursor.Role, fetch.Message, downloaded, reused);
            }
            // Any other fetch error is reported as Blocked, not as a network problem.
            if (fetch.Error != HttpFetchError.None)
            {
                return Fail(PairDownloadStatus.Blocked, cursor.Role, fetch.Message, downloaded, reused);
            }
            if (fetch.StatusCode != 200)
            {
                return Fail(PairDownloadStatus.BackendError, cursor.Role,
                    "image request answered HTTP " + fetch.StatusCode, downloaded, reused);
            }
            // Failures before decoding report IntegrityError; decode or dimension failures report
            // InvalidImage.
            if (!Verify(cursor, fetch.Body, out var integrityStatus, out var integrityProblem))
            {
                return Fail(integrityStatus, cursor.Role, integrityProblem, downloaded, reused);
            }

            images[cursor.Role] = fetch.Body;
            downloaded++;
        }

        // Commit runs only after every role has verified bytes, so nothing partial is stored.
        try
        {
            var entry = _library.Commit(manifest, images);
            return new PairDownloadResult(PairDownloadStatus.Stored, entry, string.Empty, null, downloaded, reused);
        }
        catch (System.IO.IOException ex)
        {
            return Fail(PairDownloadStatus.StorageError, null, ex.Message, downloaded, reused);
        }
        catch (System.UnauthorizedAccessException ex)
        {
            return Fail(PairDownloadStatus.StorageError, null, ex.Message, downloaded, reused);
        }
    }

    /// <summary>Size, SHA-256 and PNG dimensions of one image must match the manifest entry.</summary>
    private bool Verify(PairCursor cursor, byte[] bytes, out PairDownloadStatus status, out string error)
    {
        // The status out-parameter is advanced step by step so a failure reports the stage it
        // happened in.
        status = PairDownloadStatus.IntegrityError;
        if (bytes.Length != cursor.Image.Bytes)
        {
            error = "image is " + bytes.Length + " bytes, manifest says " + cursor.Image.Bytes;
            return false;
        }
        if (!Sha256Hex.Matches(bytes, cursor.Image.Sha256))
        {
            error = "image SHA-256 does not match the manifest";
            return false;
        }
        status = PairDownloadStatus.InvalidImage;
        RgbaImage image;
        try
        {
            // The dimension cap bounds the decoder's memory use for hostile input.
            image = _png.Decode(bytes, MaxDecodeDimension);
        }
        catch (System.FormatException ex)
        {
            error = "image is not a valid PNG: " + ex.Message;
            return false;
        }
        if (image == null || image.Width != cursor.Image.Width || image.Height != cursor.Image.Height)
        {
            error = "PNG dimensions differ from the manifest";
            return false;
        }
        status = PairDownloadStatus.Stored;
        error = string.Empty;
        return true;
    }

    private static PairDownloadResult Fail(PairDownloadStatus status, CursorRole? role, string message,
        int downloaded, int reused)
    {
        return new PairDownloadResult(status, null, message, role, downloaded, reused);
    }
}

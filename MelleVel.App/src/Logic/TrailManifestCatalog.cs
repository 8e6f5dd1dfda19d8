using MelleVel.Core.Api;

namespace MelleVel.App.Logic;

/// <summary>How a trail manifest reached the UI.</summary>
public enum TrailFetchOrigin
{
    /// <summary>Nothing was resolved (the request failed outright).</summary>
    None,

    /// <summary>A fresh manifest arrived from the network.</summary>
    Remote,

    /// <summary>A disk-cached manifest was served.</summary>
    Cached,

    /// <summary>A built-in preset answered from the app's own catalog.</summary>
    BuiltIn,
}

/// <summary>
/// What the API answered for a structured trail manifest. The two
/// non-success paths have different meanings and must not be collapsed.
/// </summary>
public sealed class TrailFetch
{
    private TrailFetch(TrailManifest? manifest, TrailFetchOrigin origin, ApiStatus status, string? message)
    {
        Manifest = manifest;
        Origin = origin;
        Status = status;
        Message = message;
    }

    /// <summary>The parsed manifest — null unless <see cref="IsOk"/>.</summary>
    public TrailManifest? Manifest { get; }

    /// <summary>Whether <see cref="Manifest"/> came from the network or the disk cache.</summary>
    public TrailFetchOrigin Origin { get; }

    /// <summary>API status.</summary>
    public ApiStatus Status { get; }

    /// <summary>Status text.</summary>
    public string? Message { get; }

    /// <summary>Whether a manifest is present.</summary>
    public bool IsOk => Manifest is not null;

    /// <summary>
    /// No network, a timeout, or the service unavailable, and no manifest was resolved. Not an
    /// empty gallery.
    /// </summary>
    public bool IsOffline => Manifest is null && Status is ApiStatus.Offline or ApiStatus.Unavailable;

    /// <summary>
    /// The server's answer could not be used — an unsupported contract or a response error.
    /// </summary>
    public bool IsUnknown => Manifest is null && Status == ApiStatus.ProtocolError;

    /// <summary>
    /// A found manifest always reports Ok with no message.
    /// </summary>
    public static TrailFetch Found(TrailManifest manifest, TrailFetchOrigin origin)
        => new(manifest, origin, ApiStatus.Ok, null);

    /// <summary>
    /// Failures carry no manifest and origin None, so IsOffline or IsUnknown decides from Status
    /// alone.
    /// </summary>
    public static TrailFetch Failed(ApiStatus status, string? message) => new(null, TrailFetchOrigin.None, status, message);
}

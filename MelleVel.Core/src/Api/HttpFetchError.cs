namespace MelleVel.Core.Api
{
    /// <summary>One failure class of a fetch.</summary>
    public enum HttpFetchError
    {
        /// <summary>
        /// None is the zero default that signals a successful fetch.
        /// </summary>
        None = 0,
        /// <summary>DNS/connect/TLS/connection-reset style failure.</summary>
        Network,
        /// <summary>The caller's timeout elapsed.</summary>
        Timeout,
        /// <summary>The body exceeded the request's byte ceiling.</summary>
        TooLarge,
        /// <summary>A redirect left the allowlist.</summary>
        Blocked,
        /// <summary>More redirect hops than the fetcher permits.</summary>
        TooManyRedirects
    }
}

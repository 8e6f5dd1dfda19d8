/*
 * Gives typed access to the pair, collection, client and trail endpoints. Each call validates its
 * input, builds a URL under the policy's API base and sends one size-bounded GET through the
 * injected fetcher. It then turns transport errors and non-200 statuses into failures through
 * TryMapFailure, parses the 200 body and, for id lookups, checks that the returned id matches the
 * request. The same policy instance is handed to the pair, collection and trail detail parsers.
 * Both fields are set only in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVel.Core.Api
{
    /// <summary>Typed, read-only access to the <c>windows/v1</c> message bodies.</summary>
    public sealed class MelleVelApiClient
    {
        /// <summary>
        /// Sent as the Accept header of every request built here.
        /// </summary>
        private const string JsonMediaType = "application/json";

        private readonly IHttpFetcher _fetcher;
        private readonly ApiEndpointPolicy _policy;

        /// <summary>
        /// Both dependencies are required; a null argument throws before any request can be built.
        /// </summary>
        public MelleVelApiClient(IHttpFetcher fetcher, ApiEndpointPolicy policy)
        {
            _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public ApiEndpointPolicy Policy => _policy;


        /// <summary>Fetches a pair message body for display in the pair window.</summary>
        public Task<ApiResult<PairManifest>> GetPairAsync(long id, string lang, CancellationToken cancellationToken)
            => GetPairAsync(id, lang, null, cancellationToken);

        /// <summary>
        /// Fetches a pair message body, sending <see langword="If-None-Match"/> when
        /// <paramref name="ifNoneMatch"/> is given. A 304 answer to such a conditional request
        /// yields <see cref="ApiStatus.NotModified"/>.
        /// </summary>
        public async Task<ApiResult<PairManifest>> GetPairAsync(long id, string lang, string ifNoneMatch, CancellationToken cancellationToken)
        {
            // Out-of-range ids, such as 0 or negatives, fail as Invalid without touching the
            // network, with HttpStatus 0.
            if (!IsValidId(id))
                return ApiResult<PairManifest>.Fail(ApiStatus.Invalid, "pair id must be between 1 and " + ApiLimits.MaxId);
            // Invariant formatting yields plain digits, for example 42 becomes "/pairs/42".
            Uri uri = BuildUri("/pairs/" + id.ToString(CultureInfo.InvariantCulture), lang);
            // ifNoneMatch is passed on unchanged; the fetcher leaves it out of the request unless
            // it is short printable ASCII.
            var request = new HttpFetchRequest(uri, ApiLimits.MaxJsonBytes, JsonMediaType, ifNoneMatch);
            HttpFetchResult response = await _fetcher.GetAsync(request, cancellationToken).ConfigureAwait(false);

            // The request counts as conditional whenever a tag was supplied, so only then can a
            // 304 become NotModified; otherwise a 304 ends as ProtocolError.
            if (!TryMapFailure<PairManifest>(response, conditional: ifNoneMatch != null, out ApiResult<PairManifest> failure))
                return failure;
            // Reached only for status 200; a body that fails to parse keeps that status in the
            // failure.
            if (!PairManifestParser.TryParse(response.Body, _policy, out PairManifest manifest, out string error))
                return ApiResult<PairManifest>.Fail(ApiStatus.ProtocolError, "invalid pair document: " + error, response.StatusCode);
            // Guards against a body for another record: a request for 42 answered with id 41 fails
            // as "server returned pair 41 for request 42".
            if (manifest.Id != id)
                return ApiResult<PairManifest>.Fail(ApiStatus.ProtocolError,
                    "server returned pair " + manifest.Id + " for request " + id, response.StatusCode);

            // The ETag is returned so a later call can pass it back as ifNoneMatch.
            return ApiResult<PairManifest>.Ok(manifest, response.ETag, response.StatusCode);
        }

        /// <summary>Fetches a collection message body for display in the collection window.</summary>
        public async Task<ApiResult<CollectionDetails>> GetCollectionAsync(long id, string lang, CancellationToken cancellationToken)
        {
            if (!IsValidId(id))
                return ApiResult<CollectionDetails>.Fail(ApiStatus.Invalid, "collection id must be between 1 and " + ApiLimits.MaxId);
            Uri uri = BuildUri("/collections/" + id.ToString(CultureInfo.InvariantCulture), lang);
            // There is no conditional variant here, so a 304 always maps to ProtocolError.
            var request = new HttpFetchRequest(uri, ApiLimits.MaxJsonBytes, JsonMediaType);
            HttpFetchResult response = await _fetcher.GetAsync(request, cancellationToken).ConfigureAwait(false);

            if (!TryMapFailure<CollectionDetails>(response, conditional: false, out ApiResult<CollectionDetails> failure))
                return failure;
            if (!CollectionParser.TryParse(response.Body, _policy, out CollectionDetails details, out string error))
                return ApiResult<CollectionDetails>.Fail(ApiStatus.ProtocolError, "invalid collection document: " + error, response.StatusCode);
            if (details.Id != id)
                return ApiResult<CollectionDetails>.Fail(ApiStatus.ProtocolError,
                    "server returned collection " + details.Id + " for request " + id, response.StatusCode);

            return ApiResult<CollectionDetails>.Ok(details, response.ETag, response.StatusCode);
        }

        /// <summary>Fetches the public client compatibility/notice info.</summary>
        public async Task<ApiResult<ClientInfo>> GetClientInfoAsync(CancellationToken cancellationToken)
        {
            // A null language makes BuildUri add no query string.
            Uri uri = BuildUri("/client", null);
            var request = new HttpFetchRequest(uri, ApiLimits.MaxJsonBytes, JsonMediaType);
            HttpFetchResult response = await _fetcher.GetAsync(request, cancellationToken).ConfigureAwait(false);

            if (!TryMapFailure<ClientInfo>(response, conditional: false, out ApiResult<ClientInfo> failure))
                return failure;
            // Unlike the detail parsers, this parser is not given the endpoint policy.
            if (!ClientInfoParser.TryParse(response.Body, out ClientInfo info, out string error))
                return ApiResult<ClientInfo>.Fail(ApiStatus.ProtocolError, "invalid client document: " + error, response.StatusCode);

            return ApiResult<ClientInfo>.Ok(info, response.ETag, response.StatusCode);
        }

        /// <summary>
        /// BCP 47 subset accepted as a language query: 2–12 ASCII letters/digits, optionally
        /// with '-' or '_' separators after the first two characters (for example <c>en</c>, <c>zh-CN</c>).
        /// </summary>
        public static bool IsValidLanguage(string lang)
        {
            if (string.IsNullOrEmpty(lang) || lang.Length < 2 || lang.Length > 12)
                return false;
            for (int i = 0; i < lang.Length; i++)
            {
                char c = lang[i];
                bool alnum = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                // A separator is accepted only from index 2 up to the second-to-last character:
                // "zh-CN" passes, while "e-n" and "en-" fail.
                bool separator = (c == '-' || c == '_') && i >= 2 && i < lang.Length - 1;
                if (!alnum && !separator)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Both bounds are inclusive: 1 and ApiLimits.MaxId are accepted.
        /// </summary>
        private static bool IsValidId(long id) => id >= 1L && id <= ApiLimits.MaxId;

        private Uri BuildUri(string relativePath, string lang)
        {
            // ApiBase has its trailing slashes stripped, so appending a path that begins with '/'
            // gives exactly one separator.
            string url = _policy.ApiBase + relativePath;
            // An invalid or null language is dropped instead of failing the call; the accepted
            // characters need no escaping in the query.
            if (IsValidLanguage(lang))
                url += "?lang=" + lang;
            // _policy.ApiBase is policy-validated and the path is built by this class, so the
            // composed URL is absolute; the fetcher re-checks it against the policy before sending.
            return new Uri(url, UriKind.Absolute);
        }

        /// <summary>Maps a transport or HTTP failure to an <see cref="ApiResult{T}"/>; true means the caller may parse the 200 body.</summary>
        private static bool TryMapFailure<T>(HttpFetchResult response, bool conditional,
            [NotNullWhen(false)] out ApiResult<T> failure) where T : class
        {
            failure = null;
            // Timeout and Network become Offline; every other transport error, such as Blocked,
            // TooLarge or TooManyRedirects, becomes ProtocolError with HttpStatus 0.
            switch (response.Error)
            {
                case HttpFetchError.None:
                    break;
                case HttpFetchError.Timeout:
                case HttpFetchError.Network:
                    failure = ApiResult<T>.Fail(ApiStatus.Offline, response.Message, 0);
                    return false;
                default:
                    failure = ApiResult<T>.Fail(ApiStatus.ProtocolError, response.Message, 0);
                    return false;
            }

            int status = response.StatusCode;
            // Only an exact 200 may be parsed; other 2xx codes such as 204 fall through and end as
            // ProtocolError.
            if (status == 200)
                return true;

            // The server's error code, when one is present, is shown in the message: "HTTP 404"
            // without a code, or "HTTP 404 (code)" with one.
            string code = ApiErrorParser.TryGetCode(response.Body);
            string message = "HTTP " + status + (code == null ? "" : " (" + code + ")");
            ApiStatus mapped;
            // Order matters only for 304: unless the request was conditional it falls through to
            // ProtocolError.
            if (status == 304 && conditional)
                mapped = ApiStatus.NotModified;
            else if (status == 404)
                mapped = ApiStatus.NotFound;
            else if (status == 422)
                mapped = ApiStatus.Invalid;
            else if (status == 429)
                mapped = ApiStatus.RateLimited;
            else if (status >= 500 && status <= 599)
                mapped = ApiStatus.Unavailable;
            else
                mapped = ApiStatus.ProtocolError;

            // RetryAfter comes from the fetcher, already non-negative and capped at one day.
            failure = ApiResult<T>.Fail(mapped, message, status, response.RetryAfter, code);
            return false;
        }
        /// <summary>Fetches a trail message body for display or application.</summary>
        public Task<ApiResult<TrailManifest>> GetTrailAsync(long id, string lang, CancellationToken cancellationToken)
            => GetTrailAsync(id, lang, null, cancellationToken);

        /// <summary>Fetches a trail message body, sending <see langword="If-None-Match"/> when given.</summary>
        public async Task<ApiResult<TrailManifest>> GetTrailAsync(long id, string lang, string ifNoneMatch, CancellationToken cancellationToken)
        {
            if (!IsValidId(id))
                return ApiResult<TrailManifest>.Fail(ApiStatus.Invalid, "trail id must be between 1 and " + ApiLimits.MaxId);
            Uri uri = BuildUri("/trails/" + id.ToString(CultureInfo.InvariantCulture), lang);
            // Trail details use TrailLimits.MaxPresetJsonBytes as their size cap, not the
            // MaxJsonBytes cap of the other endpoints.
            var request = new HttpFetchRequest(uri, TrailLimits.MaxPresetJsonBytes, JsonMediaType, ifNoneMatch);
            HttpFetchResult response = await _fetcher.GetAsync(request, cancellationToken).ConfigureAwait(false);

            if (!TryMapFailure<TrailManifest>(response, conditional: ifNoneMatch != null, out ApiResult<TrailManifest> failure))
                return failure;
            if (!TrailPresetParser.TryParse(response.Body, _policy, out TrailManifest manifest, out string error))
                return ApiResult<TrailManifest>.Fail(ApiStatus.ProtocolError, "invalid trail document: " + error, response.StatusCode);
            if (manifest.Id != id)
                return ApiResult<TrailManifest>.Fail(ApiStatus.ProtocolError,
                    "server returned trail " + manifest.Id + " for request " + id, response.StatusCode);

            return ApiResult<TrailManifest>.Ok(manifest, response.ETag, response.StatusCode);
        }

        /// <summary>Fetches the catalog list of trails.</summary>
        public async Task<ApiResult<IReadOnlyList<TrailSummary>>> GetTrailsAsync(string lang, CancellationToken cancellationToken)
        {
            // The list takes no id and no ETag; its parser, like the client info one, is not given
            // the policy.
            Uri uri = BuildUri("/trails", lang);
            var request = new HttpFetchRequest(uri, ApiLimits.MaxJsonBytes, JsonMediaType);
            HttpFetchResult response = await _fetcher.GetAsync(request, cancellationToken).ConfigureAwait(false);

            if (!TryMapFailure<IReadOnlyList<TrailSummary>>(response, conditional: false, out ApiResult<IReadOnlyList<TrailSummary>> failure))
                return failure;
            if (!TrailListParser.TryParse(response.Body, out IReadOnlyList<TrailSummary> list, out string error))
                return ApiResult<IReadOnlyList<TrailSummary>>.Fail(ApiStatus.ProtocolError, "invalid trail list: " + error, response.StatusCode);

            return ApiResult<IReadOnlyList<TrailSummary>>.Ok(list, response.ETag, response.StatusCode);
        }
    }
}

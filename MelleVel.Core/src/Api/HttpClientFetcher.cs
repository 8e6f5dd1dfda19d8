using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// The shipping implementation of <see cref="IHttpFetcher"/>, layered on
    /// <see cref="System.Net.Http.HttpClient"/>.
    /// </summary>
    /// <remarks>
    /// Policy enforced here, in addition to <see cref="ApiEndpointPolicy"/>:
    /// <list type="bullet">
    ///   <item>Redirects are followed one hop at a time. Every hop's target is checked with
    ///         <see cref="ApiEndpointPolicy.IsAllowedRedirect"/> and
    ///         <see cref="ApiEndpointPolicy.IsAllowed"/>, and the hop count is capped at
    ///         <see cref="MaxRedirects"/>. Redirects are surfaced, never followed by
    ///         HttpClient itself.</item>
    ///   <item>The whole request is measured against one wall-clock budget: headers,
    ///         redirects and the body together.</item>
    ///   <item>Bodies larger than <c>request.MaxBytes</c> are not downloaded — success bodies
    ///         by an early <c>Content-Length</c> check followed by a hard in-stream read cap,
    ///         error bodies by truncation.</item>
    /// </list>
    /// </remarks>
    public sealed class HttpClientFetcher : IHttpFetcher
    {
        /// <summary>Maximum number of redirect hops followed.</summary>
        public const int MaxRedirects = 3;

        /// <summary>Wall-clock budget for a whole request.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The client is created once per process on first use; ExecutionAndPublication makes
        /// concurrent first calls build a single handler.
        /// </summary>
        private static readonly Lazy<HttpClient> SharedClient =
            new Lazy<HttpClient>(CreateSharedClient, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>Hard cap for error bodies.</summary>
        private const int ErrorBodyBytes = 16 * 1024;

        /// <summary>How large the stream-read buffer is.</summary>
        private const int BufferBytes = 16 * 1024;

        private readonly ApiEndpointPolicy _policy;
        private readonly string _userAgent;
        private readonly TimeSpan _timeout;
        private readonly HttpClient _client;
        private readonly bool _ownsClient;

        public HttpClientFetcher(ApiEndpointPolicy policy, string clientVersion = null)
            : this(policy, clientVersion, SharedClient.Value, ownsClient: false, DefaultTimeout)
        {
        }

        /// <param name="clientVersion">
        /// Semantic version swapped into the User-Agent. A missing, empty, oversized or
        /// non-version value falls back to the core assembly version.
        /// </param>
        /// <param name="timeout">Wall-clock budget for the whole request; must be positive.</param>
        private HttpClientFetcher(ApiEndpointPolicy policy, string clientVersion, HttpClient client, bool ownsClient, TimeSpan timeout)
        {
            // A zero or negative budget would make CancelAfter fire at once or throw, so it is
            // rejected here.
            if (timeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(timeout));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            _userAgent = BuildUserAgent(clientVersion);
            _client = client;
            _ownsClient = ownsClient;
            _timeout = timeout;
        }

        /// <summary>The User-Agent this instance sends on every request.</summary>
        public string UserAgent => _userAgent;

        /// <inheritdoc />
        public async Task<HttpFetchResult> GetAsync(HttpFetchRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // One budget covers every hop and the body read; a 20 s limit is not reset by a
                // redirect.
                budget.CancelAfter(_timeout);
                Uri current = request.Uri;
                int hop = 0;
                while (true)
                {
                    // The policy is checked before every send, including the first, so the
                    // caller-built URI is checked again here.
                    if (!_policy.IsAllowed(current, out string reason))
                        return HttpFetchResult.Failure(HttpFetchError.Blocked, (hop == 0 ? "request blocked: " : "redirect blocked: ") + reason);

                    try
                    {
                        using (HttpRequestMessage message = BuildMessage(request, current))
                        using (HttpResponseMessage response = await _client
                            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, budget.Token)
                            .ConfigureAwait(false))
                        using (budget.Token.Register(state => ((HttpResponseMessage)state).Dispose(), response))
                        {
                            if (IsRedirect(response.StatusCode))
                            {
                                // The hop cap is tested after the Location is resolved, so a
                                // fourth redirect reports TooManyRedirects only if its Location is
                                // usable.
                                if (!TryResolveLocation(response, current, out Uri next))
                                    return HttpFetchResult.Failure(HttpFetchError.Blocked, "redirect without a usable Location header");
                                if (hop >= MaxRedirects)
                                    return HttpFetchResult.Failure(HttpFetchError.TooManyRedirects, "more than " + MaxRedirects + " redirects");
                                if (!_policy.IsAllowedRedirect(current, next, out reason))
                                    return HttpFetchResult.Failure(HttpFetchError.Blocked, "redirect blocked: " + reason);
                                current = next;
                            }
                            else
                            {
                                return await ReadResponseAsync(request, response, current, budget.Token).ConfigureAwait(false);
                            }
                        }
                    }
                    catch (Exception ex) when (IsTransportException(ex))
                    {
                        // Caller cancellation is rethrown rather than reported as a result, so the
                        // timeout check below only sees the budget's own expiry.
                        if (cancellationToken.IsCancellationRequested)
                            throw new OperationCanceledException(cancellationToken); // genuine cancellation, not a failed attempt
                        if (budget.IsCancellationRequested)
                            return HttpFetchResult.Failure(HttpFetchError.Timeout, "no complete response within " + _timeout.TotalSeconds + " s");
                        return HttpFetchResult.Failure(HttpFetchError.Network, ex.GetType().Name + ": " + ex.Message);
                    }
                    // Reached only after a redirect; every other path returns from inside the
                    // loop.
                    hop++;
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_ownsClient)
                _client.Dispose();
        }

        private static async Task<HttpFetchResult> ReadResponseAsync(
            HttpFetchRequest request, HttpResponseMessage response, Uri finalUri, CancellationToken token)
        {
            int status = (int)response.StatusCode;
            bool success = status >= 200 && status <= 299;
            // Error bodies are kept up to 16 KiB, or MaxBytes if that is smaller, for example
            // min(65536, 16384) = 16384.
            int cap = success ? request.MaxBytes : Math.Min(request.MaxBytes, ErrorBodyBytes);

            // Early refusal from a declared length is best effort; the stream cap below is the real guard.
            long? declared = response.Content?.Headers.ContentLength;
            if (success && declared.HasValue && declared.Value > cap)
                return HttpFetchResult.Failure(HttpFetchError.TooLarge, "declared body of " + declared.Value + " bytes exceeds the limit of " + cap);

            byte[] body = new byte[0];
            // Bodies of 304 and 204 are never read, and Body stays empty.
            if (response.Content != null && status != (int)HttpStatusCode.NotModified && status != (int)HttpStatusCode.NoContent)
            {
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[BufferBytes];
                    while (true)
                    {
                        int read = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
                        if (read <= 0)
                            break;
                        // A success body over the cap fails outright, while an error body is
                        // truncated to exactly the cap.
                        if (buffer.Length + read > cap)
                        {
                            if (success)
                                return HttpFetchResult.Failure(HttpFetchError.TooLarge, "body exceeds the limit of " + cap + " bytes");
                            // The cast is safe because cap - buffer.Length is at most cap, which
                            // is an int.
                            buffer.Write(chunk, 0, (int)(cap - buffer.Length)); // error body: keep only what fits the message budget
                            break;
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    body = buffer.ToArray();
                }
            }

            TimeSpan? retryAfter = null;
            TimeSpan? delta = response.Headers.RetryAfter?.Delta;
            // Only the delta form is used, so a date-form Retry-After gives null; negative values
            // are dropped and values over 1 day are clamped to 1 day.
            if (delta.HasValue && delta.Value >= TimeSpan.Zero)
                retryAfter = delta.Value > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : delta.Value;

            return HttpFetchResult.Response(
                status,
                body,
                etag: response.Headers.ETag?.ToString(),
                contentType: response.Content?.Headers.ContentType?.MediaType,
                retryAfter: retryAfter,
                finalUri: finalUri);
        }

        private HttpRequestMessage BuildMessage(HttpFetchRequest request, Uri uri)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, uri);
            message.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            if (!string.IsNullOrEmpty(request.Accept))
                message.Headers.TryAddWithoutValidation("Accept", request.Accept);
            // An If-None-Match value over 256 chars, or with non-printable-ASCII characters, is
            // silently dropped, which keeps CR/LF out of the header.
            if (!string.IsNullOrEmpty(request.IfNoneMatch) && IsSafeHeaderValue(request.IfNoneMatch))
                message.Headers.TryAddWithoutValidation("If-None-Match", request.IfNoneMatch);
            return message;
        }

        /// <summary>Resolves an absolute or root-relative Location against the current request URL.</summary>
        private static bool TryResolveLocation(HttpResponseMessage response, Uri current, [NotNullWhen(true)] out Uri next)
        {
            next = null;
            if (!response.Headers.TryGetValues("Location", out System.Collections.Generic.IEnumerable<string> values))
                return false;
            string raw = null;
            foreach (string value in values)
            {
                // Two values are refused rather than choosing one.
                if (raw != null)
                    return false; // duplicate Location headers are ambiguous
                raw = value;
            }
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > ApiLimits.MaxUrlLength)
                return false;
            string target = raw.Trim();
            if (target[0] == '/')
            {
                // "//host/x" keeps the current scheme and "/x" keeps the current authority; either
                // way IsAllowedRedirect still judges the result.
                target = (target.Length > 1 && target[1] == '/')
                    ? current.Scheme + ":" + target        // protocol-relative keeps the current scheme; policy still arbitrates
                    : current.GetLeftPart(UriPartial.Authority) + target;
                return Uri.TryCreate(target, UriKind.Absolute, out next);
            }
            // Other relative forms, such as "x" or "../x", resolve against the current URL.
            if (Uri.TryCreate(current, target, out next))
                return next.IsAbsoluteUri;
            return false;
        }

        private static bool IsRedirect(HttpStatusCode status)
        {
            int code = (int)status;
            // 300 and 304 are not redirects here; they go to ReadResponseAsync like any other
            // status.
            return code == (int)HttpStatusCode.MovedPermanently
                || code == (int)HttpStatusCode.Redirect
                || code == (int)HttpStatusCode.RedirectMethod
                || code == (int)HttpStatusCode.TemporaryRedirect
                || code == 308;
        }

        /// <summary>
        /// OperationCanceledException is listed so that budget expiry and caller cancellation reach
        /// the catch, which tells the two apart.
        /// </summary>
        private static bool IsTransportException(Exception ex)
            => ex is HttpRequestException || ex is IOException || ex is WebException || ex is OperationCanceledException || ex is ObjectDisposedException;

        private static bool IsSafeHeaderValue(string value)
        {
            if (value.Length > 256)
                return false;
            foreach (char c in value)
                if (c < ' ' || c > '~')
                    return false;
            return true;
        }

        /// <summary>
        /// <c>MelleVelWindows/&lt;version&gt;</c>. A version that is missing, empty, oversized
        /// or not a plain semantic version would make the header unsendable or misleading, so it
        /// is replaced by the core assembly version instead.
        /// </summary>
        private static string BuildUserAgent(string clientVersion)
        {
            string version = clientVersion ?? "";
            // The length limit is 32 characters; an empty or longer value, or any character
            // outside letters, digits and ".-+", falls back to the assembly version.
            bool usable = version.Length > 0 && version.Length <= 32;
            foreach (char c in version)
            {
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                bool digit = c >= '0' && c <= '9';
                bool separator = c == '.' || c == '-' || c == '+';
                if (!letter && !digit && !separator)
                    usable = false;
            }
            if (!usable)
            {
                Version asm = typeof(HttpClientFetcher).Assembly.GetName().Version;
                // Build is -1 when the version has only two parts, so Math.Max turns it into 0,
                // for example "1.2.0".
                version = asm == null ? "0.0.0" : asm.Major + "." + asm.Minor + "." + Math.Max(asm.Build, 0);
            }
            return "MelleVelWindows/" + version;
        }

        /// <summary>
        /// The client lives as long as the process and is shared, so repeated API calls reuse
        /// one connection pool. Redirects are disabled so that every hop is policy-checked;
        /// cookies are off and gzip/deflate decompression is enabled where supported.
        /// </summary>
        private static HttpClient CreateSharedClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            };
            if (handler.SupportsAutomaticDecompression)
                handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            return CreateClient(handler);
        }

        /// <summary>
        /// Wraps a handler in a client that owns it and applies no timeout of its own.
        /// </summary>
        private static HttpClient CreateClient(HttpMessageHandler handler)
            => new HttpClient(handler, disposeHandler: true)
            {
                // The wall-clock budget is enforced in GetAsync through the linked CancellationTokenSource.
                Timeout = Timeout.InfiniteTimeSpan,
            };
    }
}

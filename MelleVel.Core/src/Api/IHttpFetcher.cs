using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVel.Core.Api
{
    /// <summary>Transport abstraction for read-only catalog access.</summary>
    /// <remarks>
    /// The boundary returns bodies unparsed: parsing, MIME validation and the error.code
    /// contract live above it so they can be tested without a network.
    /// </remarks>
    public interface IHttpFetcher : IDisposable
    {
        /// <summary>Performs a bounded GET. Cancellation (not caller error) is the only way it throws.</summary>
        Task<HttpFetchResult> GetAsync(HttpFetchRequest request, CancellationToken cancellationToken);
    }

    public sealed class HttpFetchRequest
    {
        public HttpFetchRequest(Uri uri, int maxBytes, string accept = null, string ifNoneMatch = null)
        {
            // Validation is in the constructor, so the fetcher can rely on an absolute URI and a
            // positive cap.
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (!uri.IsAbsoluteUri) throw new ArgumentException("URI must be absolute.", nameof(uri));
            if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
            Uri = uri;
            MaxBytes = maxBytes;
            Accept = accept;
            IfNoneMatch = ifNoneMatch;
        }

        public Uri Uri { get; }

        /// <summary>Upper bound on the body the caller is willing to keep; larger bodies fail with <see cref="HttpFetchError.TooLarge"/>.</summary>
        public int MaxBytes { get; }

        /// <summary>Value of the <c>Accept</c> request header, or <c>null</c> for none.</summary>
        public string Accept { get; }

        /// <summary>Value of the <c>If-None-Match</c> request header, or <c>null</c> for none.</summary>
        public string IfNoneMatch { get; }
    }

    /// <summary>Completed fetch outcome. Transport problems are values; cancellation is an exception.</summary>
    public sealed class HttpFetchResult
    {
        /// <summary>
        /// One shared empty array serves every bodyless result, so Body is never null.
        /// </summary>
        private static readonly byte[] NoBody = new byte[0];

        private HttpFetchResult(HttpFetchError error, string message, int statusCode, byte[] body,
            string etag, string contentType, TimeSpan? retryAfter, Uri finalUri)
        {
            Error = error;
            Message = message;
            StatusCode = statusCode;
            Body = body;
            ETag = etag;
            ContentType = contentType;
            RetryAfter = retryAfter;
            FinalUri = finalUri;
        }

        /// <summary>The transport itself failed; status/body are then not meaningful.</summary>
        public HttpFetchError Error { get; }

        /// <summary>Short, display-safe transport reason; empty for real responses.</summary>
        public string Message { get; }

        /// <summary>Final numeric HTTP status after any allowed redirect hop.</summary>
        public int StatusCode { get; }

        /// <summary>The response body; never null.</summary>
        public byte[] Body { get; }

        /// <summary>The <c>ETag</c> response header verbatim; null when the server sent none.</summary>
        public string ETag { get; }

        /// <summary>The <c>Content-Type</c> media type without parameters; null when the server sent none.</summary>
        public string ContentType { get; }

        /// <summary>Server-provided retry delay, normalized to a non-negative duration; null when absent or unusable.</summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>Final allowed URI after redirect hops; null for non-response failures.</summary>
        public Uri FinalUri { get; }

        /// <summary>True for a real response whose status is 2xx.</summary>
        public bool IsSuccessStatus => Error == HttpFetchError.None && StatusCode >= 200 && StatusCode <= 299;

        public static HttpFetchResult Response(int statusCode, byte[] body, string etag = null, string contentType = null,
            TimeSpan? retryAfter = null, Uri finalUri = null)
            => new HttpFetchResult(HttpFetchError.None, "", statusCode, body ?? NoBody, etag, contentType, retryAfter, finalUri);

        public static HttpFetchResult Failure(HttpFetchError error, string message)
        {
            // Failures always have status 0, an empty body and a null FinalUri.
            if (error == HttpFetchError.None) throw new ArgumentException("Use Response() for successful fetches.", nameof(error));
            return new HttpFetchResult(error, message ?? "", 0, NoBody, null, null, null, null);
        }
    }

}

/*
 * Holds the outcome of one API client call: either a success carrying a non-null value and the
 * response ETag, or a failure carrying a status, message, HTTP status, optional retry delay and
 * server error code. The private constructor means every instance comes from Ok or Fail. Those two
 * factories keep success and failure apart, so a failure never carries a value or ETag.
 */
using System;

namespace MelleVel.Core.Api
{
    /// <summary>Outcome of an <see cref="MelleVelApiClient"/> call.</summary>
    public sealed class ApiResult<T> where T : class
    {
        private ApiResult(ApiStatus status, T value, string message, int httpStatus,
            TimeSpan? retryAfter, string eTag, string serverErrorCode)
        {
            Status = status;
            Value = value;
            Message = message;
            HttpStatus = httpStatus;
            RetryAfter = retryAfter;
            ETag = eTag;
            ServerErrorCode = serverErrorCode;
        }

        public ApiStatus Status { get; }
        public T Value { get; }
        public string Message { get; }
        public int HttpStatus { get; }
        public TimeSpan? RetryAfter { get; }
        public string ETag { get; }

        /// <summary>The machine-readable <c>error.code</c> of a failed response body.</summary>
        public string ServerErrorCode { get; }

        /// <summary>True when a validated message body is available.</summary>
        public bool IsOk => Status == ApiStatus.Ok && Value != null;

        /// <summary>
        /// Throws on a null value, so any result built here with status Ok has a value; RetryAfter
        /// and ServerErrorCode stay null.
        /// </summary>
        public static ApiResult<T> Ok(T value, string etag, int httpStatus = 200)
            => new ApiResult<T>(ApiStatus.Ok, value ?? throw new ArgumentNullException(nameof(value)), "",
                httpStatus, null, etag, null);

        public static ApiResult<T> Fail(ApiStatus status, string message, int httpStatus = 0, TimeSpan? retryAfter = null, string serverErrorCode = null)
        {
            // Rejecting Ok here keeps an Ok status from ever appearing without a value; a null
            // message becomes "".
            if (status == ApiStatus.Ok) throw new ArgumentException("Use Ok() for successful results.", nameof(status));
            return new ApiResult<T>(status, null, message ?? "", httpStatus, retryAfter, null, serverErrorCode);
        }
    }
}

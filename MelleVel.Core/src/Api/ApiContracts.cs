/*
 * Shared ceilings and outcome codes for API fetches: byte caps for JSON and image bodies, image
 * and grid size ranges, string and collection length caps, and the largest accepted id. SafeUrl
 * reads MaxUrlLength, and the trail preset parser reads MaxId and MaxNameLength.
 */
namespace MelleVel.Core.Api
{
    /// <summary>Hard limits for one JSON/PNG fetch.</summary>
    public static class ApiLimits
    {
        public const int MaxJsonBytes = 262144;        // 256 KiB
        public const int MaxImageBytes = 4194304;      // 4 MiB
        public const int MinImageDimension = 16;
        public const int MaxImageDimension = 1024;
        public const int MinGrid = 8;
        public const int MaxGrid = 1024;
        /// <summary>
        /// The largest ten-digit value, so an id range check of 1..MaxId admits at most ten digits.
        /// </summary>
        public const long MaxId = 9999999999L;
        internal const int MaxUrlLength = 2048;
        internal const int MaxNameLength = 200;
        internal const int MaxSlugLength = 200;
        internal const int MaxVersionLength = 64;
        internal const int MaxTextLength = 4000;
        internal const int MaxNotices = 20;
        internal const int MaxCollectionPairs = 5000;
        internal const int MaxJsonDepth = 32;
        public const string PngFormat = "png";
    }

    /// <summary>
    /// Outcome class of one fetch.
    /// </summary>
    public enum ApiStatus
    {
        Ok = 0,
        NotModified,
        NotFound,
        Invalid,
        RateLimited,
        Unavailable,
        Offline,
        ProtocolError
    }
}

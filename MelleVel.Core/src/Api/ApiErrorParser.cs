using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>Reads <c>error.code</c> from a failed response body (<c>{"error":{"code":"rate_limited"}}</c>).</summary>
    public static class ApiErrorParser
    {
        private const int MaxCodeLength = 64;

        /// <summary>
        /// The code when it is a short token of [a-z0-9_]; null for anything else, including empty,
        /// HTML or cut-off bodies. Never throws.
        /// </summary>
        public static string? TryGetCode(byte[] body)
        {
            if (!JsonRead.TryParseDocument(body, ApiLimits.MaxJsonBytes, out JsonDocument? document, out _))
                return null;
            using (document)
            {
                if (!JsonRead.TryGetObject(document!.RootElement, "error", out JsonElement error))
                    return null;
                string code = JsonRead.GetString(error, "code");
                if (string.IsNullOrEmpty(code) || code.Length > MaxCodeLength)
                    return null;
                foreach (char c in code)
                {
                    if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                        return null;
                }
                return code;
            }
        }
    }
}

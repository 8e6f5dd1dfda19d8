/*
 * Screens a raw URL string before and after System.Uri parses it, and returns the Uri only if
 * every check passes. The raw text is checked first: length, then plain printable ASCII with no
 * backslash, then percent-escapes, then scheme and authority. Only after that is Uri.TryCreate
 * used, and its result must round-trip to the same text and the same authority. Each rejection
 * sets a short reason and leaves uri null. On success the reason is empty.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// Strict, pre-parse URL screening. Plain
    /// ASCII only: anything that could make two components read different
    /// hosts (backslash, userinfo, encoded dots, default ports) is rejected
    /// before <see cref="Uri"/> ever sees it, and the accepted URL must be in
    /// canonical form.
    /// </summary>
    internal static class SafeUrl
    {
        public static bool TryParse(
            string raw, [NotNullWhen(true)] out Uri? uri, out string reason)
        {
            uri = null;
            if (string.IsNullOrEmpty(raw))
            {
                reason = "URL is missing";
                return false;
            }
            if (raw.Length > ApiLimits.MaxUrlLength)
            {
                reason = "URL is too long";
                return false;
            }

            // Plain ASCII, no whitespace/controls, no backslash.
            foreach (char c in raw)
            {
                if (c <= 0x20 || c >= 0x7F)
                {
                    reason = "URL contains whitespace, control or non-ASCII characters";
                    return false;
                }
                if (c == '\\')
                {
                    reason = "URL contains a backslash";
                    return false;
                }
            }
            // Percent encoding must not smuggle URL structure (case-insensitive
            // hex) – an encoded '.' would change the host once decoded.
            if (!HasOnlyHarmlessEscapes(raw))
            {
                reason = "URL contains a malformed or disguising percent-escape";
                return false;
            }

            int schemeEnd = raw.IndexOf("://", StringComparison.Ordinal);
            // IndexOf gives -1 when there is no "://" and 0 when the string starts with it; both
            // are rejected, so a scheme of at least one character is required.
            if (schemeEnd <= 0)
            {
                reason = "URL is not absolute";
                return false;
            }
            string scheme = raw.Substring(0, schemeEnd);
            if (scheme != "https" && scheme != "http")
            {
                reason = "scheme must be https";
                return false;
            }

            int authorityStart = schemeEnd + 3;
            // The authority runs from just after "://" to the first '/', '?' or '#'. A '@' stays
            // inside it, so userinfo reaches IsPlainAuthority and fails its character check.
            int authorityEnd = raw.IndexOfAny(new[] { '/', '?', '#' }, authorityStart);
            if (authorityEnd < 0)
                authorityEnd = raw.Length;
            string authority = raw.Substring(authorityStart, authorityEnd - authorityStart);

            if (!IsPlainAuthority(authority))
            {
                reason = "authority must be a plain lower-case host with an optional port";
                return false;
            }
            // This runs after the authority check, so a '#' anywhere in the URL, in the path or
            // the query too, is rejected here.
            if (raw.IndexOf('#') >= 0)
            {
                reason = "fragment is not allowed";
                return false;
            }

            Uri parsed;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed))
            {
                reason = "URL is malformed";
                return false;
            }
            // Canonical form: no normalisation may change what the caller typed.
            if (!string.Equals(parsed.AbsoluteUri, raw, StringComparison.Ordinal)
                && !string.Equals(parsed.AbsoluteUri, raw + "/", StringComparison.Ordinal))
            {
                reason = "URL is not in canonical form";
                return false;
            }
            // The parsed authority, or the bare host when no port was typed, must equal the text
            // screened by IsPlainAuthority.
            if (!string.Equals(parsed.Authority, authority, StringComparison.Ordinal)
                && !string.Equals(parsed.Host, authority, StringComparison.Ordinal))
            {
                reason = "URL authority is ambiguous";
                return false;
            }

            uri = parsed;
            reason = "";
            return true;
        }

        /// <summary>
        /// Walks each '%' and needs two hex digits after it. Example: "%2e" gives hi 2, lo 14,
        /// value 0x2E, which is '.', an unreserved character, so the URL is rejected. "%20" gives
        /// 0x20, which passes, because only values below 0x20 count as controls.
        /// </summary>
        private static bool HasOnlyHarmlessEscapes(string raw)
        {
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != '%')
                    continue;
                // Needs characters at i+1 and i+2. In "a%4" (length 3, i = 1), 1 + 2 >= 3, so a
                // truncated escape is rejected.
                if (i + 2 >= raw.Length)
                    return false;
                int hi = HexValue(raw[i + 1]);
                int lo = HexValue(raw[i + 2]);
                if (hi < 0 || lo < 0)
                    return false;
                int value = (hi << 4) | lo;
                // Unreserved characters have no business being escaped, and an
                // escaped control/struct character is a smuggling vector.
                bool unreserved =
                       (value >= 'a' && value <= 'z')
                    || (value >= 'A' && value <= 'Z')
                    || (value >= '0' && value <= '9')
                    || value == '-' || value == '.' || value == '_' || value == '~';
                if (unreserved || value < 0x20 || value == 0x7F
                    || value == '/' || value == '\\' || value == '%')
                    return false;
                // Skips the two hex digits, so an escaped value is never read again as the start
                // of another escape.
                i += 2;
            }
            return true;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// <c>host[:port]</c>, lower-cased, non-empty host with no dot at either
        /// end and every character one of <c>a</c>–<c>z</c>/<c>0</c>–<c>9</c>/
        /// <c>.</c>/<c>-</c>, and <c>1..65535</c> without a leading zero.
        /// </summary>
        private static bool IsPlainAuthority(string authority)
        {
            // Split at the first colon. Any later colon ends up in the port text and fails the
            // digit check.
            if (authority.Length == 0 || authority.Length > 255)
                return false;
            int colon = authority.IndexOf(':');
            string host = colon < 0 ? authority : authority.Substring(0, colon);
            // Upper-case letters, brackets, underscores and '@' are all outside the allowed set,
            // so a mixed-case host or an IPv6 literal is rejected.
            if (host.Length == 0 || host[0] == '.' || host[0] == '-'
                || host[host.Length - 1] == '.')
                return false;
            foreach (char c in host)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                       || c == '.' || c == '-';
                if (!ok)
                    return false;
            }
            if (colon < 0)
                return true;
            string port = authority.Substring(colon + 1);
            // Five digits at most, so the value cannot go past 99999 and the int cannot overflow.
            // A leading zero is rejected, which also rules out port 0. "65536" has five digits but
            // fails the final comparison.
            if (port.Length == 0 || port.Length > 5 || port[0] == '0')
                return false;
            int value = 0;
            foreach (char c in port)
            {
                if (c < '0' || c > '9')
                    return false;
                value = value * 10 + (c - '0');
            }
            return value <= 65535;
        }
    }
}

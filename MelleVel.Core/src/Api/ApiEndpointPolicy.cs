using System;
using System.Diagnostics.CodeAnalysis;

namespace MelleVel.Core.Api
{
    /// <summary>Pure endpoint policy: which hosts the client is allowed to reach, on which
    /// scheme/port, and how redirects may move between them.</summary>
    public sealed class ApiEndpointPolicy
    {
        /// <summary>The one production API base. This is the only value executed binaries use.</summary>
        public const string ProductionApiBase = "https://pointer-gallery.example/api/windows/v1";

        /// <summary>The public download page of the Windows client.</summary>
        public const string DownloadPageUrl = "https://pointer-gallery.example/windows";

        /// <summary>Environment variable that may override the API base for development.</summary>
        public const string EnvironmentVariable = "MELLEVEL_API_BASE";

        /// <summary>
        /// Scheme, port and query of a URL are checked in IsAllowed; these constants only name the
        /// hosts, compared ordinally against Uri.Host, which comes back lowercased.
        /// </summary>
        private const string SiteHost = "pointer-gallery.example";

        /// <summary>The asset CDN host.</summary>
        private const string CdnHost = "cdn.pointer-gallery.example";

        /// <summary>
        /// Reachable only when IsDevelopment is true, so the production policy never accepts this
        /// host.
        /// </summary>
        private const string DevHost = "dev.pointer-gallery.example";

        private const string LocalhostName = "localhost";

        private const string LoopbackAddress = "127.0.0.1";

        /// <summary>
        /// Private so that Production, Resolve and TryCreate are the only ways to get a policy, and
        /// IsDevelopment is true only after TryCreate has validated the base.
        /// </summary>
        private ApiEndpointPolicy(string apiBase, bool isDevelopment)
        {
            ApiBase = apiBase;
            IsDevelopment = isDevelopment;
        }

        /// <summary>The resolved API base, with no trailing slash.</summary>
        public string ApiBase { get; }

        /// <summary>True only for a validated development override of the base.</summary>
        public bool IsDevelopment { get; }

        /// <summary>The production policy.</summary>
        public static ApiEndpointPolicy Production { get; } = new ApiEndpointPolicy(ProductionApiBase, false);

        /// <summary>
        /// Resolves the effective API base from the two development inputs. A non-blank
        /// environment value wins over the settings value; no override, or an invalid one
        /// (reported through <paramref name="warning"/>), selects production.
        /// </summary>
        public static ApiEndpointPolicy Resolve(string environmentValue, string settingsValue, out string warning)
        {
            warning = null;
            // The environment value wins even when it is invalid: an invalid environment value
            // yields production with a warning, and a valid settings value is not tried as a
            // fallback.
            string source = !string.IsNullOrWhiteSpace(environmentValue)
                ? environmentValue
                : (!string.IsNullOrWhiteSpace(settingsValue) ? settingsValue : null);
            if (source == null)
                return Production;

            if (TryCreate(source, out var policy, out string error))
                return policy;

            warning = "API base override ignored: " + error;
            return Production;
        }

        /// <summary>Resolves the base from the process environment and a settings value.</summary>
        public static ApiEndpointPolicy ResolveFromEnvironment(string settingsValue, out string warning)
        {
            string environment;
            try
            {
                // A SecurityException in a restricted host is treated as "no override" rather than
                // failing startup.
                environment = System.Environment.GetEnvironmentVariable(EnvironmentVariable);
            }
            catch (System.Security.SecurityException) { environment = null; }
            return Resolve(environment, settingsValue, out warning);
        }

        /// <summary>
        /// Validates a development override of the API base. Production base → production
        /// policy. Otherwise the base must be on the development host (https, default port) or
        /// on localhost / 127.0.0.1 (http or https, any port), with no userinfo, query or
        /// fragment. Everything else is rejected with a short reason.
        /// </summary>
        public static bool TryCreate(string overrideBase, [NotNullWhen(true)] out ApiEndpointPolicy policy, out string error)
        {
            policy = null;
            string value = (overrideBase ?? "").Trim();
            while (value.Length > 0 && value[value.Length - 1] == '/')
                value = value.Substring(0, value.Length - 1);

            // An exact match returns the shared Production instance, so the production base never
            // sets IsDevelopment.
            if (string.Equals(value, ProductionApiBase, StringComparison.Ordinal))
            {
                policy = Production;
                error = "";
                return true;
            }

            if (!SafeUrl.TryParse(value, out Uri uri, out error))
                return false;
            // A query is refused here because BuildUri appends "?lang=" and a second '?' would
            // corrupt the URL.
            if (uri.Query.Length > 0) { error = "API base must not have a query"; return false; }
            string host = uri.Host;
            bool loopback = IsLoopbackHost(host);
            bool devHost = string.Equals(host, DevHost, StringComparison.Ordinal);
            // This host test comes before IsAllowed, so an override naming the site or CDN host is
            // rejected even though IsAllowed would accept it.
            if (!loopback && !devHost)
            {
                error = "host is not a development host (dev.pointer-gallery.example, localhost, 127.0.0.1)";
                return false;
            }

            // The candidate is built with isDevelopment true so that IsAllowed applies the
            // development rules for loopback and the development host.
            var candidate = new ApiEndpointPolicy(value, true);
            if (!candidate.IsAllowed(uri, out error))
                return false;

            policy = candidate;
            error = "";
            return true;
        }

        /// <summary>
        /// True when <paramref name="uri"/> may be fetched: an allow-listed host over https on
        /// the default port, or a loopback host over http or https in development. Userinfo and
        /// fragments are never allowed.
        /// </summary>
        public bool IsAllowed(Uri uri, out string reason)
        {
            if (uri == null || !uri.IsAbsoluteUri) { reason = "not an absolute URL"; return false; }
            if (uri.UserInfo.Length > 0) { reason = "userinfo is not allowed"; return false; }
            if (uri.Fragment.Length > 0) { reason = "fragment is not allowed"; return false; }

            bool https = string.Equals(uri.Scheme, "https", StringComparison.Ordinal);
            bool http = string.Equals(uri.Scheme, "http", StringComparison.Ordinal);
            if (!https && !http) { reason = "scheme must be https"; return false; }

            string host = uri.Host;
            // Loopback is checked before the allow-list so that http and any port are accepted
            // there, but only in development; the production policy falls through and rejects
            // these hosts.
            if (IsDevelopment && IsLoopbackHost(host))
            {
                reason = "";
                return true; // development loopback keeps its port and either scheme
            }

            bool hostAllowed = string.Equals(host, SiteHost, StringComparison.Ordinal)
                || string.Equals(host, CdnHost, StringComparison.Ordinal)
                || (IsDevelopment && string.Equals(host, DevHost, StringComparison.Ordinal));
            if (!hostAllowed) { reason = "host is not in the allow-list"; return false; }
            // The scheme is checked only after the host, so a listed host over http reports the
            // scheme as the problem, not the host.
            if (!https) { reason = "scheme must be https"; return false; }
            if (!uri.IsDefaultPort) { reason = "non-default port is not allowed"; return false; }

            reason = "";
            return true;
        }

        /// <summary>Parses <paramref name="raw"/> and reports whether <see cref="IsAllowed"/> holds.</summary>
        public bool TryParseAllowedUrl(string raw, [NotNullWhen(true)] out Uri uri, out string reason)
        {
            if (!SafeUrl.TryParse(raw, out uri, out reason))
                return false;
            if (IsAllowed(uri, out reason))
                return true;
            uri = null;
            return false;
        }

        /// <summary>
        /// True when a redirect from <paramref name="from"/> to <paramref name="to"/> stays
        /// inside the policy: the target is allowed and an https request is never downgraded
        /// to http. HttpClientFetcher decides how many hops it follows.
        /// </summary>
        public bool IsAllowedRedirect(Uri from, Uri to, out string reason)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            // IsAllowed also handles a null target, so only `from` needs an explicit null check.
            if (!IsAllowed(to, out reason))
                return false;
            // A move from http to https is allowed; only the https-to-http direction is refused.
            if (string.Equals(from.Scheme, "https", StringComparison.Ordinal)
                && !string.Equals(to.Scheme, "https", StringComparison.Ordinal))
            {
                reason = "redirect downgrades https to http";
                return false;
            }
            reason = "";
            return true;
        }

        private static bool IsLoopbackHost(string host)
            => string.Equals(host, LocalhostName, StringComparison.Ordinal)
                || string.Equals(host, LoopbackAddress, StringComparison.Ordinal);
    }
}

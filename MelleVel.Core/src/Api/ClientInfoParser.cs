/*
 * Turns the client document into a ClientInfo through JsonRead.TryMapDocument, which checks size,
 * UTF-8, a positive schema and that "client" is an object before TryMapClient reads it. Both
 * versions must parse, or the whole document fails. Notices are optional: a non-array "notices"
 * fails, while single notices with an unknown severity are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// Validates and maps the client document (<c>{"schema":n,"client":{"min_version","latest_version","notices"}}</c>).
    /// </summary>
    public static class ClientInfoParser
    {
        public static bool TryParse(byte[] utf8Json, [NotNullWhen(true)] out ClientInfo? info, out string error)
            => JsonRead.TryMapDocument(utf8Json, "client", JsonValueKind.Object, TryMapClient, out info, out error);

        /// <summary>
        /// Runs inside TryMapDocument's using block, so every element read here is only valid until
        /// this returns.
        /// </summary>
        private static bool TryMapClient(JsonElement client, out ClientInfo? info, out string error)
        {
            info = null;
            if (!TryGetVersion(client, "min_version", out Version? minimum)
                || !TryGetVersion(client, "latest_version", out Version? latest))
            {
                error = "'client.min_version' and 'client.latest_version' must be versions such as 1.2.0";
                return false;
            }

            var notices = new List<ClientNotice>();
            if (client.TryGetProperty("notices", out JsonElement list))
            {
                if (list.ValueKind != JsonValueKind.Array)
                {
                    error = "'client.notices' must be an array";
                    return false;
                }
                foreach (JsonElement item in list.EnumerateArray())
                {
                    // The cap counts kept notices only, so skipped notices never use up one of the
                    // ApiLimits.MaxNotices places.
                    if (notices.Count >= ApiLimits.MaxNotices)
                        break;
                    // A notice that cannot be shown is skipped rather than failing the version check.
                    string severity = JsonRead.GetString(item, "severity");
                    if (severity != "info" && severity != "warning")
                        continue;
                    // The display-text fields come back as "" when missing or unreadable, never
                    // null, so a notice with just a valid severity is still kept.
                    notices.Add(new ClientNotice(
                        JsonRead.GetDisplayText(item, "id", ApiLimits.MaxSlugLength, false),
                        severity,
                        JsonRead.GetDisplayText(item, "title", ApiLimits.MaxNameLength, false),
                        JsonRead.GetDisplayText(item, "body", ApiLimits.MaxTextLength, true)));
                }
            }
            info = new ClientInfo(minimum!, latest!, notices.AsReadOnly());
            error = "";
            return true;
        }

        private static bool TryGetVersion(JsonElement obj, string name, out Version? version)
        {
            version = null;
            string text = JsonRead.GetString(obj, name);
            // Text is null when the member is missing or not a string. A version needs at least
            // major and minor, so "1" fails and "1.2" passes.
            return text != null && text.Length <= ApiLimits.MaxVersionLength && Version.TryParse(text, out version);
        }
    }
}

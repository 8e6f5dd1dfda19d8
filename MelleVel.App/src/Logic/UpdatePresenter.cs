/*
 * Converts the client metadata from the service into display models: an optional update banner and
 * at most three notices. Notice titles, bodies and ids pass through DisplayText cleaning with
 * length caps before they reach a NoticeItem, and severity strings are mapped onto the shell's
 * Tone values. VersionText is also used by AppInfo, so every version the app shows is printed in
 * the same three- or four-part form.
 */
using System;
using System.Collections.Generic;
using MelleVel.Core.Api;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// A read-only notice ready for display; it stores its values as given, and Notices does the
    /// cleaning.
    /// </summary>
    public sealed class NoticeItem
    {
        public NoticeItem(string id, Tone tone, string title, string body)
        {
            Id = id;
            Tone = tone;
            Title = title;
            Body = body;
        }

        public string Id { get; }

        public Tone Tone { get; }

        public string Title
        {
            get;
        }

        public string Body { get; }
    }

    /// <summary>
    /// Turns the client metadata from the service into the banners and notices the shell shows.
    /// </summary>
    public static class UpdatePresenter
    {
        public const int MaxNotices = 3;

        /// <summary>
        /// Caps passed to DisplayText for notice titles and bodies.
        /// </summary>
        private const int MaxTitleLength = 120;
        private const int MaxBodyLength = 600;

        /// <summary>
        /// The update banner for this build, or null when there is none to offer. An unsupported
        /// build gets a warning banner; an available update gets an information banner.
        /// </summary>
        public static Banner UpdateBanner(ClientInfo info, Version current, UiStrings s)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (current == null)
            {
                throw new ArgumentNullException("current");
            }
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // Support is checked first, so an unsupported build gets the warning banner even when
            // a newer version also exists.
            if (!info.IsSupported(current))
            {
                return new Banner(
                    Tone.Warning,
                    s.UpdateUnsupportedTitle,
                    s.UpdateUnsupportedDetail,
                    BannerAction.DownloadUpdate,
                    s.UpdateDownload);
            }

            // A supported build that is current gets no banner.
            if (!info.IsUpdateAvailable(current))
            {
                return null;
            }

            return new Banner(
                Tone.Info,
                s.Format(s.UpdateAvailableFormat, VersionText(info.LatestVersion)),
                s.UpdateAvailableDetail,
                BannerAction.DownloadUpdate,
                s.UpdateDownload);
        }

        /// <summary>
        /// The service's own notices, cleaned for display, without empty ones, and capped at
        /// <see cref="MaxNotices"/>.
        /// </summary>
        public static IReadOnlyList<NoticeItem> Notices(ClientInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            List<NoticeItem> items = new List<NoticeItem>();

            // Notices are taken in the service's order.
            foreach (ClientNotice notice in info.Notices)
            {
                if (notice == null)
                {
                    continue;
                }

                string title = DisplayText.Clean(notice.Title, MaxTitleLength);
                string body = DisplayText.CleanMultiline(notice.Body, MaxBodyLength);

                // A notice is dropped only when both its title and body clean to nothing.
                if (title.Length == 0 && body.Length == 0)
                {
                    continue;
                }

                items.Add(new NoticeItem(
                    DisplayText.Clean(notice.Id, 64),
                    ToneOf(notice.Severity),
                    title,
                    body));

                // The cap counts kept notices, so skipped ones do not use up a slot.
                if (items.Count == MaxNotices)
                {
                    break;
                }
            }

            return items;
        }

        /// <summary>1.6.0 or 1.6.2.1 - a fourth component only when the revision is set.</summary>
        public static string VersionText(Version version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            // An unset build component is -1, so new Version(1, 6) prints as 1.6.0.
            string text = version.Major + "." + version.Minor + "." + Math.Max(0, version.Build);

            return version.Revision > 0 ? text + "." + version.Revision : text;
        }

        private static Tone ToneOf(string severity)
        {
            // Matching ignores case, so "Critical" and "ERROR" both give Error.
            if (string.Equals(severity, "error", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(severity, "critical", StringComparison.OrdinalIgnoreCase))
            {
                return Tone.Error;
            }

            if (string.Equals(severity, "warning", StringComparison.OrdinalIgnoreCase))
            {
                return Tone.Warning;
            }

            // Any other severity, including null, is shown as information.
            return Tone.Info;
        }
    }
}

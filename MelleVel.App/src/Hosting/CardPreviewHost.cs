using System;
using System.Linq;
using System.Windows;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.Core.Library;
using MelleVel.Windows;

namespace MelleVel.App.Hosting
{
    /// <summary>
    /// Development screenshots of one card with made-up content, so a capture works without
    /// internet: <c>MELLEVEL_SCREENSHOT_CARD</c> names a <see cref="CardPreviewKind"/> (pair,
    /// arming, loading, done, newer-version, offline, error, error-after-change, trail,
    /// trail-blocked). Read only with <c>MELLEVEL_DEV=1</c>.
    /// </summary>
    internal sealed class CardPreviewHost
    {
        public const string CardVariable = "MELLEVEL_SCREENSHOT_CARD";

        private readonly Application _app;
        private readonly string _path;
        private readonly CardSession _cards;
        private readonly WindowsServices _services;

        public CardPreviewHost(Application app, string screenshotPath, CardSession cards,
            WindowsServices services, DevEnvironment dev)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _path = screenshotPath ?? throw new ArgumentNullException(nameof(screenshotPath));
            _cards = cards ?? throw new ArgumentNullException(nameof(cards));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            // The switches were read when the run was found to be a card preview.
            _ = dev ?? throw new ArgumentNullException(nameof(dev));
        }

        /// <summary>
        /// The language a screenshot run is forced to, or null to keep the usual one: the gallery's
        /// <c>en</c> or <c>uk</c>, so every capture of one run speaks the same language.
        /// </summary>
        public static UiLanguage? ForcedLanguage(DevEnvironment dev) =>
            dev != null && dev.IsDevMode ? KidsGalleryHost.ForcedLanguage() : null;

        public static bool IsRequested(DevEnvironment dev) =>
            dev != null && dev.IsDevMode && TryParseKind(DevEnvironment.SafeGet(CardVariable), out _);

        /// <summary>A kind by name, in any case, with or without dashes: "error-after-change".</summary>
        internal static bool TryParseKind(string? value, out CardPreviewKind kind)
        {
            var name = (value ?? "").Trim().Replace("-", "");
            // Digits would parse as any number; only names count.
            return Enum.TryParse(name, ignoreCase: true, out kind)
                && name.Length > 0 && !char.IsDigit(name[0])
                && Enum.IsDefined(typeof(CardPreviewKind), kind);
        }

        public void Start()
        {
            TryParseKind(DevEnvironment.SafeGet(CardVariable), out var kind);
            var director = new CardScreenshotDirector(_app, _path, _cards);
            // The pair card is captured once its Yes is armed; Arming catches it on the way.
            if (kind == CardPreviewKind.Pair)
                director.Settle = ArmingGate.Delay + TimeSpan.FromMilliseconds(200);
            director.Start();

            // The first saved pair, when there is one, gives the pair cards real pictures.
            LibraryEntry? entry = _services.Library.ListEntries().Entries.FirstOrDefault();
            _cards.ShowPreview(kind, entry);

            // The Loading page raises no CardShown.
            if (kind == CardPreviewKind.Loading && _cards.CardWindow is { } window)
                director.CaptureWhenRendered(window);
        }
    }
}

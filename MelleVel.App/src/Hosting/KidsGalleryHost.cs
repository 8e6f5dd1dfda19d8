using System;
using System.Globalization;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelleVel.App.Logic;
using MelleVel.App.Views;

namespace MelleVel.App.Hosting
{
    // The kid-style play gallery's window lifecycle, kept in the App layer because
    // it touches WPF directly. `KidsGalleryHost` builds the gallery window, shows
    // it, and for a screenshot run captures it after its picture loads and exits.
    internal static class KidsGalleryHost
    {
        public const string LanguageVariable = "MELLEVEL_GALLERY_LANG";

        // Shows the gallery window and exits after the picture has loaded and the
        // window has rendered (or if rendering fails) — the screenshot path must
        // always terminate and leave an image behind, so the watchdog and the
        // render wait race to ONE exit, and the export only RUNS after a rendered
        // layout pass.
        public static void Show(Application app, string screenshotPath)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            var window = new KidsGalleryWindow(UiStrings.For(Language()));
            app.MainWindow = window;
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            if (screenshotPath == null)
                return;

            // Shared flag so the watchdog and the render wait together call Shutdown once; both
            // run on the UI thread, so no lock is needed.
            var done = false;
            var watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            watchdog.Tick += (s, e) =>
            {
                watchdog.Stop();
                if (done)
                    return;
                done = true;
                // Exit code 4 means the gallery never rendered within 60 seconds.
                app.Shutdown(4);
            };
            watchdog.Start();

            window.ContentRendered += async (s, e) =>
            {
                // Two idle boundaries: one for the first rendered layout pass,
                // then (after the injected picture's own load, bounded at ~700 ms)
                // one for the tray being measured against the FINISHED card.
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // ConfigureAwait(true) keeps the rest of the handler on the UI thread, where the
                // window and the done flag live.
                await Task.Delay(700).ConfigureAwait(true);
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // The watchdog may already have fired during the waits above; exporting after
                // shutdown began would race it.
                if (done)
                    return;
                done = true;
                watchdog.Stop();
                var exported = ScreenshotDirector.RenderToPng(window.Page, screenshotPath);
                // Background priority lets pending UI work drain before shutdown; 0 is a written
                // image, 3 a failed export.
                app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown(exported ? 0 : 3)),
                    DispatcherPriority.Background);
            };
        }

        private static UiLanguage Language()
        {
            // An unset or unreadable variable becomes empty and falls through to the system UI
            // culture.
            return ForcedLanguage() ?? UiLanguages.Resolve(LanguageChoice.System, CultureInfo.CurrentUICulture.Name);
        }

        /// <summary>The language the gallery variable forces: <c>en</c> or <c>uk</c>, else null.</summary>
        internal static UiLanguage? ForcedLanguage()
        {
            var forced = (SafeGet(LanguageVariable) ?? "").Trim();
            if (string.Equals(forced, "en", StringComparison.OrdinalIgnoreCase))
                return UiLanguage.English;
            if (string.Equals(forced, "uk", StringComparison.OrdinalIgnoreCase))
                return UiLanguage.Ukrainian;
            return null;
        }

        private static string SafeGet(string name)
        {
            try
            {
                return Environment.GetEnvironmentVariable(name);
            }
            catch (SecurityException)
            {
                return null;
            }
        }
    }
}

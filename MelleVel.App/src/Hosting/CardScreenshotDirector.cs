using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelleVel.App.Presentation;

namespace MelleVel.App.Hosting
{
    /// <summary>
    /// Renders the first card a screenshot run shows to a PNG, then ends the run: 0 for a written
    /// image, 3 for a failed export, 4 when no card came within the time limit. A link run never
    /// ends by itself in screenshot mode, so the watchdog is what ends a run that shows no card.
    /// </summary>
    internal sealed class CardScreenshotDirector
    {
        /// <summary>The same limit as <see cref="ScreenshotDirector"/>.</summary>
        static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(90);

        private readonly Application _app;
        private readonly string _path;
        private readonly CardSession _cards;
        private bool _done;

        public CardScreenshotDirector(Application app, string path, CardSession cards)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _cards = cards ?? throw new ArgumentNullException(nameof(cards));
        }

        /// <summary>Extra wait after the card is shown and idle, for a face that settles later.</summary>
        internal TimeSpan Settle { get; set; } = TimeSpan.Zero;

        public void Start()
        {
            var watchdog = new DispatcherTimer { Interval = TimeLimit };
            watchdog.Tick += (s, e) => { watchdog.Stop(); Finish(4); };
            watchdog.Start();
            _cards.CardShown += OnCardShown;
        }

        /// <summary>For a card page that raises no CardShown (Loading): capture once it has rendered.</summary>
        internal void CaptureWhenRendered(Window window)
        {
            if (window.IsLoaded)
            {
                _ = CaptureAsync(window);
                return;
            }
            window.ContentRendered += (_, _) => _ = CaptureAsync(window);
        }

        private void OnCardShown(object? sender, Window window)
        {
            // Only the first card is captured.
            _cards.CardShown -= OnCardShown;
            _ = CaptureAsync(window);
        }

        private async Task CaptureAsync(Window window)
        {
            if (_done)
                return;
            // Idle first, so the card has finished layout and rendering before the raster.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (Settle > TimeSpan.Zero)
            {
                await Task.Delay(Settle).ConfigureAwait(true);
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            }
            if (_done)
                return;
            var ok = window.Content is FrameworkElement root && ScreenshotDirector.RenderToPng(root, _path);
            Finish(ok ? 0 : 3);
        }

        private void Finish(int exitCode)
        {
            if (_done)
                return;
            _done = true;
            _cards.CardShown -= OnCardShown;
            _app.Dispatcher.BeginInvoke(new Action(() => _app.Shutdown(exitCode)),
                DispatcherPriority.Background);
        }
    }
}

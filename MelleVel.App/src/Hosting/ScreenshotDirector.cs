/*
 * Runs one screenshot capture and then shuts the application down. Start arms a watchdog and then
 * takes one of two paths. On the main-window path it waits for the view model's InitialLoad and
 * UpdateCheck tasks and captures the main window. On the dialog path it subscribes to DialogShown
 * and, for the About or restore-default views, runs the matching command once loading is done, so
 * that the dialog it opens gets captured. Every outcome ends in Finish, where the shared _done
 * flag lets only the first outcome choose the exit code: 0 for a written PNG, 3 for a failed
 * export, 4 for a timeout.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.App.Views;

namespace MelleVel.App.Hosting
{
    // Renders a dialog or the main window to a PNG for UI evaluation.
    internal sealed class ScreenshotDirector
    {
        /// <summary>
        /// Overall bound for the run. When it elapses, the watchdog finishes with exit code 4
        /// unless another outcome already finished.
        /// </summary>
        static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Caps the wait for the data tasks, so a load that never completes still leads to a
        /// capture after 20 seconds rather than a timeout at 90.
        /// </summary>
        static readonly TimeSpan LoadLimit = TimeSpan.FromSeconds(20);
        // Evaluation-only override of the root DPI applied before rendering;
        // when unset the element renders at its real scale.
        internal static double? ScaleOverride { get; set; }

        private readonly Application _app;
        private readonly string _path;
        private readonly MainWindow _main;
        private readonly MainViewModel _viewModel;
        private readonly DialogService _dialogs;
        private readonly bool _expectDialog;
        private readonly ScreenshotView _view;
        /// <summary>
        /// Set by the first Finish. Later timer ticks, dialogs or captures then do nothing, so the
        /// exit code comes from whichever outcome arrived first.
        /// </summary>
        private bool _done;

        public ScreenshotDirector(Application app, string path, MainWindow main,
            MainViewModel viewModel, DialogService dialogs, bool expectDialog, ScreenshotView view)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _main = main ?? throw new ArgumentNullException(nameof(main));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _expectDialog = expectDialog;
            _view = view;
        }

        public void Start()
        {
            var watchdog = new DispatcherTimer { Interval = TimeLimit };
            watchdog.Tick += (s, e) => { watchdog.Stop(); Finish(4); };
            watchdog.Start();

            // With a view of Main but expectDialog set, or with any view other than About and
            // RestoreDefaultConfirmation, this path only subscribes and waits for some dialog to
            // be shown before the watchdog fires.
            if (_expectDialog || _view != ScreenshotView.Main)
            {
                _dialogs.DialogShown += OnDialogShown;
                if (_view == ScreenshotView.About)
                {
                    OpenAfterLoadAsync(() => _viewModel.ShowAboutCommand.Execute(null));
                    return;
                }
                if (_view == ScreenshotView.RestoreDefaultConfirmation)
                {
                    OpenAfterLoadAsync(() => _viewModel.RestoreDefaultCommand.Execute(null));
                    return;
                }
            }
            else
            {
                CaptureMainAsync();
            }
        }

        private async Task OpenAfterLoadAsync(Action open)
        {
            await WaitForDataAsync().ConfigureAwait(true);
            open();
        }

        private async Task CaptureMainAsync()
        {
            await WaitForDataAsync().ConfigureAwait(true);
            Finish(Capture(_main) ? 0 : 3);
        }

        private async void OnDialogShown(object sender, Window window)
        {
            if (_done)
                return;
            // Unsubscribing before the await keeps a second dialog, shown during the idle wait,
            // from starting another capture.
            _dialogs.DialogShown -= OnDialogShown;
            // Waits until the dispatcher is idle, so the dialog has finished layout and rendering
            // before it is rasterised.
            await _main.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            var ok = Capture(window);
            window.Close();
            Finish(ok ? 0 : 3);
        }

        private async Task WaitForDataAsync()
        {
            await Task.WhenAny(
                Task.WhenAll(_viewModel.InitialLoad, _viewModel.UpdateCheck),
                Task.Delay(LoadLimit)).ConfigureAwait(true);
            // Property changes from the finished tasks are laid out asynchronously; waiting for
            // ApplicationIdle lets that layout settle before capture.
            await _main.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }

        private bool Capture(Window window)
        {
            // A window whose content is not a FrameworkElement counts as a failed capture.
            return window.Content is FrameworkElement root && RenderToPng(root, _path);
        }

        // Rasterises the element at its real rendered scale into a PNG.
        internal static bool RenderToPng(FrameworkElement root, string path)
        {
            try
            {
                // A zero size means no layout pass has run yet, and RenderTargetBitmap cannot take
                // a zero dimension.
                if (root == null || root.ActualWidth <= 0 || root.ActualHeight <= 0)
                    return false;
                ApplyScaleOverride(root);
                var dpi = VisualTreeHelper.GetDpi(root);
                // The pixel size is the DIP size times the DPI scale, rounded up. For example, 520
                // DIP at scale 1.5 gives 780 pixels, and 520.4 DIP gives 781.
                var width = (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX);
                var height = (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY);
                var bitmap = new RenderTargetBitmap(width, height,
                    96d * dpi.DpiScaleX, 96d * dpi.DpiScaleY, PixelFormats.Pbgra32);
                bitmap.Render(root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // GetDirectoryName returns null for a root path, so the directory is created only
                // when there is one.
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                using (var stream = File.Create(path))
                    encoder.Save(stream);
                return true;
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException
                || exception is ArgumentException
                || exception is NotSupportedException)
            {
                // Only file, path and format failures become false; any other exception reaches
                // the caller.
                return false;
            }
        }

        private static void ApplyScaleOverride(FrameworkElement root)
        {
            var scale = ScaleOverride;
            if (scale == null)
                return;
            // Skips the tree walk when the current DPI already matches the override within half a
            // thousandth.
            if (Math.Abs(VisualTreeHelper.GetDpi(root).DpiScaleX - scale.Value) < .0005)
                return;
            // The DPI override is set on the topmost visual, so the loop climbs parents from the
            // element up to it.
            DependencyObject node = root;
            DependencyObject parent;
            while ((parent = VisualTreeHelper.GetParent(node)) != null)
                node = parent;
            if (!(node is Visual rootVisual))
                return;
            // If the root DPI cannot be set, the element keeps its current scale and is rendered
            // with it.
            try { VisualTreeHelper.SetRootDpi(rootVisual, new DpiScale(scale.Value, scale.Value)); }
            catch (InvalidOperationException) { return; }
            // Every element is invalidated so measure and arrange rerun at the new scale.
            // UpdateLayout then applies this synchronously, before RenderToPng reads ActualWidth
            // and the DPI.
            InvalidateLayout(node);
            root.UpdateLayout();
        }

        private static void InvalidateLayout(DependencyObject node)
        {
            if (node is UIElement element)
            {
                element.InvalidateMeasure();
                element.InvalidateArrange();
                element.InvalidateVisual();
            }
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var index = 0; index < count; index++)
                InvalidateLayout(VisualTreeHelper.GetChild(node, index));
        }

        private void Finish(int exitCode)
        {
            if (_done)
                return;
            _done = true;
            // Shutdown is posted at Background priority, so it runs only after the current
            // handler, such as a dialog capture and Close, has returned.
            _main.Dispatcher.BeginInvoke(new Action(() => _app.Shutdown(exitCode)),
                DispatcherPriority.Background);
        }
    }
}

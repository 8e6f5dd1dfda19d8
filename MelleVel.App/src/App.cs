/*
 * Sets up the WPF application for one launch: text scale, a theme manager, two merged theme
 * dictionaries and motion settings are put in place before any window exists. Startup then takes
 * one of two branches: a dev-mode gallery of the kids controls, or an AppSession that owns the
 * normal run. Shutdown is always explicit, through a failed session start, the crash handler or
 * code outside this class, and OnExit disposes whatever startup created. Unhandled UI-thread
 * exceptions are caught here and either written next to the screenshot file or shown in a dialog.
 */
using MelleVel.App.Controls.Kids;
using MelleVel.App.Hosting;
using MelleVel.App.Logic;
using MelleVel.App.Themes;
using MelleVel.Windows;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace MelleVel.App;

internal sealed class App : Application
{
    private readonly DevEnvironment _dev;
    private readonly StartupRequest _request;
    private readonly SingleInstance? _instance;
    private ThemeManager? _theme;
    private AppSession? _session;

    public App(DevEnvironment dev, StartupRequest request, SingleInstance? instance)
    {
        _dev = dev ?? throw new ArgumentNullException(nameof(dev));
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _instance = instance;
        // Closing the last window does not end the process; it ends only when Shutdown is called.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        TextScaleSettings.Initialize(_dev.TextScaleFactor);
        _theme = new ThemeManager(this);

        // In WPF, later merged dictionaries win on duplicate keys, so home-grownups.xaml overrides
        // link-cards.xaml wherever both define a key.
        MergeTheme("link-cards.xaml");
        MergeTheme("home-grownups.xaml");

        MotionSettings.Initialize(_dev.ForceReducedMotion, _request.ScreenshotPath is not null);

        if (_request.ScreenshotPath is not null)
        {
            ScreenshotDirector.ScaleOverride = _dev.ScreenshotScale;
        }

        // The gallery branch returns before any session exists, so _session stays null and OnExit
        // disposes only the theme.
        if (_dev.IsDevMode && _dev.ScreenshotView == ScreenshotView.Gallery)
        {
            KidsGalleryHost.Show(this, _request.ScreenshotPath);
            return;
        }

        _session = AppSession.TryStart(this, _dev, _request, _instance);
        if (_session is null)
        {
            // Exit code 1 becomes the value of app.Run() in Program.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The session is disposed before the theme it was started with.
        _session?.Dispose();
        _theme?.Dispose();
        base.OnExit(e);
    }

    private void MergeTheme(string fileName)
    {
        ResourceDictionary dictionary = new()
        {
            Source = new Uri("pack://application:,,,/MelleVel;component/Themes/" + fileName,
                UriKind.Absolute)
        };
        Resources.MergedDictionaries.Add(dictionary);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the dispatcher running instead of letting the
        // exception end the process.
        e.Handled = true;
        string message = e.Exception.GetType().Name + ": " + e.Exception.Message;

        // A screenshot run has nobody to read a dialog: leave the details next to the image and stop.
        if (_request.ScreenshotPath is not null)
        {
            try
            {
                // For a screenshot path of "shot.png", the full exception goes to
                // "shot.png.error.txt"; the filtered write failures are swallowed so the shutdown
                // below still happens.
                File.WriteAllText(_request.ScreenshotPath + ".error.txt", e.Exception.ToString());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
            }
            Shutdown(5);
            return;
        }

        // When a visible main window exists, the dialog is owned by it and stays in front of it.
        if (MainWindow is not null && MainWindow.IsVisible)
        {
            MessageBox.Show(MainWindow, message, "MelleVel", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show(message, "MelleVel", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

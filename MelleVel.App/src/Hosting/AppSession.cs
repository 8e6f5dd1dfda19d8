/*
 * Runs the whole app session: it creates the Windows services, the trail control, the card session
 * and the home window, and decides when the process may shut down. TryStart builds the services
 * and then calls Start, which either hands a startup link to the card session or opens the home
 * window. The primary instance also listens for links forwarded by later instances.
 * _linksInFlight, the operation queue and the card state all hold off exit until that work is
 * done. Once the home window is gone, CheckExit posts a shutdown when nothing is left open or
 * running. A screenshot run (ScreenshotPath set) has no tray, saves no settings, opens no URLs and
 * never exits on its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.App.Views;
using MelleVel.Core.Links;
using MelleVel.Core.Settings;
using MelleVel.Imaging;
using MelleVel.TrailHost;
using MelleVel.Windows;



namespace MelleVel.App.Hosting;



/// <summary>
/// Everything the running app owns: services, trails, and windows.
/// </summary>
internal sealed class AppSession : IDisposable, ICardHost
{
    readonly Application _app;
    readonly WindowsServices _services;
    readonly SingleInstance _instance;
    readonly DevEnvironment _dev;
    readonly StartupRequest _request;
    /// <summary>
    /// Cancelled by StopListening to end the forwarded-link server and disposed only in Dispose,
    /// which is why StopListening tolerates ObjectDisposedException.
    /// </summary>
    readonly CancellationTokenSource _pipeStop = new();

    readonly ITrailControl _trails;
    readonly DialogService _dialogs;
    readonly AppSettings _settings;
    readonly OperationQueue _queue = new();
    readonly LinkHandoff _handoff;

    /// <summary>
    /// Both are set in Start, before ShowHomeCore can run, and stay null until then.
    /// </summary>
    CardSession? _cards;
    AppEnvironment? _environment;
    /// <summary>
    /// _viewModel and _home are set together in ShowHomeCore and cleared together in OnHomeClosed;
    /// a null _home is what IsLinkOnly reports.
    /// </summary>
    MainViewModel? _viewModel;
    MainWindow? _home;
    // One icon per running app. It holds no link or trail state: those belong to
    // CardSession and the TrailController, which are already singular.
    AppTray? _tray;
    /// <summary>
    /// Set for the whole of ConfirmExitAsync and reset in its finally, so tray and close requests
    /// don't start a second prompt.
    /// </summary>
    bool _askingExit;
    /// <summary>
    /// Strings falls back to this after the home closes, so cards keep the language the user last
    /// had.
    /// </summary>
    UiStrings? _closedHomeStrings;
    // Forwarded links that have been answered but whose work has not run yet.
    int _linksInFlight;
    /// <summary>
    /// Set when CheckExit posts a shutdown; AcceptForwardedLink clears it, which makes the posted
    /// shutdown return without acting.
    /// </summary>
    bool _exitScheduled;
    /// <summary>
    /// Tail of a chain of settings writes: each SaveSettings appends to it, ConfirmExitAsync awaits
    /// it and Dispose waits a bounded time for it.
    /// </summary>
    Task _settingsWrite = Task.CompletedTask;

    /// <summary>
    /// Once _exiting is set, OnHomeClosing stops vetoing the close and AcceptForwardedLink refuses
    /// links.
    /// </summary>
    bool _exiting, _disposed;

    AppSession(
        Application app,
        WindowsServices services,
        SingleInstance instance,
        DevEnvironment dev,
        StartupRequest request)
    {
        _app = app;
        _services = services;
        _instance = instance;
        _dev = dev;
        _request = request;
        _settings = services.Settings.Clone();

        _trails = CreateTrailControl(services, request);

        // The lambda reads _home at each call, so dialogs use whichever home window exists at that
        // moment, or none.
        _dialogs = new DialogService(() => _home);

        // The handle step of each forwarded link is posted to the app dispatcher rather than run
        // by the caller of Offer.
        _handoff = new LinkHandoff(work => DispatcherWork.Post(app.Dispatcher, work));
    }

    /// <summary>
    /// Screenshot runs always get the stub; an InvalidOperationException from TrailController also
    /// falls back to it, so the app still starts without a working trail.
    /// </summary>
    static ITrailControl CreateTrailControl(WindowsServices services, StartupRequest request)
    {
        if (request.ScreenshotPath != null)
        {
            return new StubTrailControl();
        }
        try
        {
            return new TrailController(services);
        }
        catch (InvalidOperationException)
        {
            return new StubTrailControl();
        }
    }

    /// <summary>Creates the services and starts the session, or reports why it cannot.</summary>
    public static AppSession? TryStart(
        Application app,
        DevEnvironment dev,
        StartupRequest request,
        SingleInstance instance)
    {
        if (app == null)
        {
            throw new ArgumentNullException(nameof(app));
        }
        if (dev == null)
        {
            throw new ArgumentNullException(nameof(dev));
        }
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        WindowsServices services;
        try
        {
            // Only ArgumentException and InvalidOperationException become the error box and a null
            // result; any other exception propagates to the caller.
            services = WindowsServices.Create(new WindowsServicesOptions
            {
                DataRoot = dev.DataRoot,
                ClientVersion = AppInfo.VersionText,
            });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // No settings are available yet: use the system language.
            var s = UiStrings.For(UiLanguages.Resolve(
                LanguageChoice.System,
                System.Globalization.CultureInfo.CurrentUICulture.Name));
            MessageBox.Show(
                s.Format(s.StartupDataRootFormat, ex.Message),
                s.StartupErrorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return null;
        }

        // Start relies on every field the constructor filled, so the two calls stay in this order.
        var session = new AppSession(app, services, instance, dev, request);
        session.Start();
        return session;
    }

    /// <summary>True once the client has closed and only the trail remains.</summary>
    public bool IsLinkOnly => _home == null;

    /// <inheritdoc />
    public UiStrings Strings =>
        (_request.ScreenshotPath != null ? CardPreviewHost.ForcedLanguage(_dev) : null) is { } forced
            ? UiStrings.For(forced)
            : _viewModel?.S
              ?? _closedHomeStrings
              ?? UiStrings.For(UiLanguages.ResolveSetting(
                  _settings.Language,
                  System.Globalization.CultureInfo.CurrentUICulture.Name));

    /// <inheritdoc />
    public double ArtScale =>
        _viewModel?.ArtScale ?? ArtScaleChoice.ValidOrDefault(_settings.ArtScale);

    /// <inheritdoc />
    public Window? HomeWindow =>
        _home is { IsVisible: true } ? _home : null;

    /// <inheritdoc />
    public void SetArtScale(double scale)
    {
        // With the home open, the view model owns the value. Otherwise a change smaller than 1e-9
        // is ignored, so setting 1.25 twice writes the file once.
        scale = ArtScaleChoice.ValidOrDefault(scale);
        if (_viewModel is { } model)
        {
            model.ArtScale = scale;
            return;
        }
        if (Math.Abs(_settings.ArtScale - scale) < 0.000000001)
        {
            return;
        }
        _settings.ArtScale = scale;
        SaveSettings();
    }

    /// <inheritdoc />
    /// <summary>Bring the client up in the foreground.</summary>
    public void ShowHome()
    {
        ShowHomeCore(startMinimized: false);
    }

    /// <summary>
    /// OnHomeClosed disposes the view model and window, so each reopening builds a fresh pair here.
    /// </summary>
    void ShowHomeCore(bool startMinimized)
    {
        if (_disposed)
        {
            return;
        }

        // An open home is only activated again.
        if (_home != null)
        {
            _viewModel?.RequestActivation();
            return;
        }

        // _environment is set in Start before the first call here; calling this earlier would
        // dereference null.
        _viewModel = new MainViewModel(_environment!, _trails);
        _viewModel.TrailOnRequested += OnTrailOnRequested;
        var home = new MainWindow(
            _viewModel,
            _trails,
            new TrailCustomizationStore(_services.Paths, _services.Clock),
            _queue,
            screenshot: _request.ScreenshotPath != null);
        _home = home;
        _app.MainWindow = home;
        home.Closed += OnHomeClosed;
        // Screenshot runs get no minimize-to-tray or closing veto, so their window closes
        // normally.
        if (_request.ScreenshotPath == null)
        {
            home.StateChanged += OnHomeStateChanged;
            home.Closing += OnHomeClosing;
        }
        // EnsureTray is reached only for a minimized, non-screenshot start. If no tray icon can be
        // made, the window is shown after all, so the app is never left with neither window nor
        // icon.
        if (!startMinimized || _request.ScreenshotPath != null || !EnsureTray())
        {
            home.Show();
        }
        else
        {
            // The window stays unshown; opening it later from the tray goes through ShowHome,
            // which only asks the view model to activate it.
            home.ShowActivated = false;
            home.ShowInTaskbar = false;
        }
        _viewModel.Start();

        if (_request.ScreenshotPath == null)
        {
            // A second call here reuses any existing icon through ??= and only shows it again.
            EnsureTray();
        }
    }

    /// <summary>
    /// Returns true only when a tray icon is showing; every caller treats false as "keep the window
    /// visible".
    /// </summary>
    bool EnsureTray()
    {
        if (_request.ScreenshotPath != null)
        {
            return false;
        }
        try
        {
            // The executable's own icon, so the tray and Explorer always agree.
            var executable = AppInfo.ExecutablePath();
            if (executable == null)
            {
                return false;
            }
            // ??= keeps a single icon however often this runs; only Show repeats.
            _tray ??= new AppTray(
                executable,
                open: ShowHome,
                settings: () =>
                    {
                        ShowHome();
                        _viewModel?.ShowGrownUps(GrownUpsPage.Preferences);
                    },
                exit: () =>
                    {
                        if (!_askingExit)
                        {
                            // The tray exit skips the question but still goes through the busy
                            // checks in ConfirmExitAsync.
                            _ = ConfirmExitAsync(confirm: false);
                        }
                    },
                strings: () => Strings);
            _tray.Show();

            Environment.SetEnvironmentVariable("MELLEVEL_APP_TRAY", "1");
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                        or ArgumentException
                                        or IOException)
        {
            // The system refused a new icon. The client still closes the old way.
            _tray?.Dispose();
            _tray = null;
            return false;
        }
    }

    void OnHomeStateChanged(object? sender, EventArgs e)
    {
        // Hides to the tray only when minimized and an icon exists. The posted delegate checks the
        // state again because the user may restore the window before it runs.
        if (_home?.WindowState != WindowState.Minimized || !EnsureTray())
        {
            return;
        }
        // The taskbar button goes only once the minimize animation has finished.
        _app.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(delegate { if (_home?.WindowState == WindowState.Minimized) { _home.Hide(); } }));
    }

    /// <summary>
    /// Cancels every user close unless an exit or dispose is already under way; ConfirmExitAsync
    /// sets _exiting before it calls Close.
    /// </summary>
    void OnHomeClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Whoever is exiting already knows: nothing may veto that here.
        if (_exiting || _disposed)
        {
            return;
        }
        // Closing either hides the window to the tray or asks before exiting.
        e.Cancel = true;
        // The view model's choice wins while it exists; otherwise the saved setting decides.
        if ((_viewModel?.CloseToTray ?? _settings.CloseToTray) && EnsureTray())
        {
            _home?.Hide();
            return;
        }
        if (_askingExit)
        {
            return;
        }
        // Posting lets the closing event finish before the modal prompt opens; the delegate checks
        // _askingExit again in case another request got there first.
        _app.Dispatcher.BeginInvoke(
            new Action(delegate { if (!_askingExit) { _ = ConfirmExitAsync(); } }));
    }

    /// <summary>
    /// Order matters: busy check, optional question, a second busy check, then _exiting, stopping
    /// links, turning the trail off, disposing cards, flushing settings and pending writes, and
    /// only then tray, window and shutdown.
    /// </summary>
    async Task ConfirmExitAsync(bool confirm = true)
    {
        _askingExit = true;
        try
        {
            var s = Strings;
            // Busy work abandons the exit after telling the user; nothing retries it, so the user
            // must ask again.
            if (_queue.IsBusy || (_cards?.IsWorking ?? false) || _linksInFlight > 0)
            {
                ShowHome();
                _dialogs.ShowMessage(new MessageViewModel(
                    s,
                    new MessageContent(Tone.Neutral, s.KidsLoading, s.KidsWaitBeforeExit),
                    s.Ok));
                return;
            }
            if (confirm)
            {
                var prompt = new MessageViewModel(
                    s,
                    new MessageContent(Tone.Neutral, s.KidsExitQuestion, s.KidsExitDetail),
                    s.KidsExit, s.Cancel);
                if (_dialogs.ShowMessage(prompt) != MessageChoice.Primary)
                {
                    return;
                }
            }
            // Work may have started while the prompt was open.
            if (_queue.IsBusy || (_cards?.IsWorking ?? false) || _linksInFlight > 0)
            {
                return;
            }

            // Set before Close below, so OnHomeClosing and the CheckExit that OnHomeClosed
            // triggers both return without acting.
            _exiting = true; // the window is ours to close now
            _instance?.StopAccepting();
            StopListening();
            try
            {
                // ConfigureAwait(true) keeps the remaining steps on the UI thread, which they need
                // because they touch windows and the tray.
                await _trails.TurnOffAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Quitting must not be refused over it: the loss is shown once.
                _dialogs.ShowMessage(new MessageViewModel(
                    s,
                    new MessageContent(Tone.Error, s.KidsError, s.KidsTrailStopFailed, ex.Message),
                    s.Ok));
            }
            _cards?.Dispose();
            if (_viewModel is not null)
            {
                await _viewModel.FlushSettingsAsync().ConfigureAwait(true);
            }
            // Waits for queued SaveSettings writes so the last art scale reaches the store before
            // the process ends.
            await _settingsWrite.ConfigureAwait(true);
            // The icon must not outlive the process.
            _tray?.Dispose();
            _tray = null;
            _home?.Close();
            _app.Shutdown(0);
        }
        finally
        {
            _askingExit = false;
        }
    }

    /// <inheritdoc />
    public void OpenUrl(string url)
    {
        // Only URLs that SiteLinks maps to a page are opened, and the page's URI is used rather
        // than the raw string.
        if (_request.ScreenshotPath != null ||
            !SiteLinks.TryGetPageUrl(url, out var page))
        {
            return;
        }
        Launch(page.AbsoluteUri);
    }

    /// <summary>Opens a page, or a folder, in the shell.</summary>
    internal static void Launch(string target)
    {
        // With shell execute, the shell picks the program for a page or a folder; the returned
        // process handle is disposed at once, and the listed failures are swallowed.
        try
        {
            using (var browser = Process.Start(
                new ProcessStartInfo(target) { UseShellExecute = true })) { }
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Failure to open a browser must not close the client.
        }
    }

    void Start()
    {
        var executable = AppInfo.ExecutablePath();
        var screenshot = _request.ScreenshotPath != null;

        _cards = new CardSession(_services, _queue, _trails, this, screenshot);
        // Card and queue changes rerun CheckExit, so a link-only session can end once its last
        // card closes and its work finishes.
        _cards.StateChanged += (_, _) => CheckExit();
        _cards.SchemeChanged += (_, _) => _viewModel?.RefreshAfterExternalChange();
        _environment = new AppEnvironment(
            _services,
            _dialogs,
            _queue,
            _cards,
            _trails,
            screenshot,
            executable,
            InstallLocation.IsInstalledCopy(executable, AppInfo.LocalApplicationData()),
            AppInfo.IsElevated(),
            System.Globalization.CultureInfo.CurrentUICulture.Name,
            DevelopmentInfo(_dev, _services));
        _queue.BusyChanged += (_, _) => CheckExit();

        StartListening();
        // A card preview run returns early: no home, no startup link.
        if (screenshot && CardPreviewHost.IsRequested(_dev))
        {
            new CardPreviewHost(_app, _request.ScreenshotPath!, _cards, _services, _dev).Start();
            return;
        }
        var link = _request.Action == StartupAction.HandleLink ? _request.Link : null;
        if (link != null)
        {
            if (screenshot)
            {
                new CardScreenshotDirector(
                    _app, _request.ScreenshotPath!, _cards).Start();
            }
            // The link is handled with no home window; CheckExit may then schedule a shutdown if
            // no card opened.
            _cards.HandleLink(link);
            CheckExit();
        }
        else
        {
            // Screenshot runs ignore the StartMinimized setting.
            ShowHomeCore(startMinimized: !screenshot && _settings.StartMinimized);
            if (!screenshot && _trails is TrailController controller)
            {
                var host = controller.ReadHost();
                // Resumes only when the host wants the trail on, it is off, and a preset is known.
                if (host.Desired.Enabled && !host.IsOn && host.Desired.PresetId.HasValue)
                {
                    // Not awaited: ResumeTrailAsync reports its own errors.
                    _ = ResumeTrailAsync(host.Desired.PresetId.Value);
                }
            }
            if (screenshot)
            {
                new ScreenshotDirector(
                    _app,
                    _request.ScreenshotPath!,
                    _home!,
                    _viewModel!,
                    _dialogs,
                    expectDialog: false,
                    view: _dev.ScreenshotView).Start();
            }
        }
    }

    /// <summary>Turns the trail back on when the host wants it on but it is not running.</summary>
    async Task ResumeTrailAsync(long presetId)
    {
        try
        {
            // Runs through the queue, so it is serialised with other operations and keeps CanExit
            // false while running; the preset id is formatted invariantly, e.g. 42 becomes "42".
            await _queue.Enqueue(() => _trails.TurnOnAsync(
                presetId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture))).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowHome();
            _dialogs.ShowMessage(new MessageViewModel(
                Strings,
                new MessageContent(
                    Tone.Error, Strings.KidsError, ex.Message),
                Strings.Ok));
        }
    }

    void StartListening()
    {
        // Only the primary instance accepts forwarded links.
        if (_instance == null || !_instance.IsPrimary)
        {
            return;
        }
        // Observing t.Exception only on fault keeps a failed server from becoming an unobserved
        // task exception; link forwarding simply ends.
        _instance.StartServer(OnForwardedArguments, _pipeStop.Token)
            .ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The return value is the answer to the sending instance: false when the arguments are not a
    /// link or the handoff is refused, true only for Accepted.
    /// </summary>
    bool OnForwardedArguments(string[] args)
    {
        if (!MelleVelLinkParser.TryParseCommandLine(args, out var link, out var ignored))
        {
            InstanceTrace.Write("app.link.rejected", "not a link");
            return false;
        }
        // A test-only delay before the answer.
        if (_dev.TestLinkLagMs > 0)
        {
            // Blocks the calling thread for the configured milliseconds.
            Thread.Sleep(_dev.TestLinkLagMs);
        }
        // accept runs first and counts the link in _linksInFlight. handle does the work later and
        // gives the count back. In between, CanExit is false, so an exit cannot start between the
        // answer and the work.
        var answer = _handoff.Offer(
            accept: AcceptForwardedLink,
            handle: () => HandleForwardedLink(link));
        InstanceTrace.Write("app.link.answer", answer.ToString());
        return answer == HandoffResult.Accepted;
    }

    /// <summary>
    /// The accept step of the handoff; it refuses once the session is exiting or disposed, so the
    /// sender gets false.
    /// </summary>
    bool AcceptForwardedLink()
    {
        if (_disposed || _exiting)
        {
            return false;
        }
        // A link may have come in after an exit was scheduled: it keeps the app open.
        _exitScheduled = false;
        _linksInFlight++;
        return true;
    }

    /// <summary>
    /// The finally gives the count back and reruns CheckExit even if HandleLink throws; otherwise
    /// _linksInFlight would stay above zero and CanExit could never be true.
    /// </summary>
    void HandleForwardedLink(MelleVelLink link)
    {
        try
        {
            InstanceTrace.Write("app.link.handling", link.Kind.ToString());
            _cards?.HandleLink(link);
        }
        finally
        {
            _linksInFlight--;
            CheckExit();
        }
    }

    /// <summary>
    /// An unavailable trail shows the newer-version card. Otherwise the current preset, or the
    /// default, is confirmed through a card; with neither, nothing happens.
    /// </summary>
    void OnTrailOnRequested(object? sender, EventArgs e)
    {
        var state = _trails.GetState();
        if (state.Availability == TrailAvailability.NotInThisVersion)
        {
            _cards?.ShowNewerVersionCard();
            return;
        }

        var presetId = state.PresetId ?? _trails.DefaultPresetId;
        if (presetId != null)
        {
            _cards?.ConfirmTrail(presetId);
        }
    }

    void OnHomeClosed(object? sender, EventArgs e)
    {
        if (_viewModel != null)
        {
            // Keep the art size and language for when the home opens again.
            _settings.ArtScale = ArtScale;
            _closedHomeStrings = _viewModel.S;
            _viewModel.TrailOnRequested -= OnTrailOnRequested;
            _viewModel.Dispose();
        }
        _viewModel = null;
        _home = null;
        // Only clears MainWindow if it still points at the window that closed.
        if (_app.MainWindow == sender)
        {
            _app.MainWindow = null;
        }
        CheckExit();
    }

    /// <summary>
    /// Exit happens in two stages: this posts a shutdown at ContextIdle, and the delegate checks
    /// every condition again. Example: the home closes with no cards, _exitScheduled becomes true,
    /// a link is then accepted and clears it, and the delegate returns.
    /// </summary>
    void CheckExit()
    {
        if (_disposed || _exiting || _exitScheduled || !CanExit())
        {
            return;
        }
        _exitScheduled = true;
        _app.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            new Action(delegate
            {
                if (!_exitScheduled)
                {
                    return; // a forwarded link arrived before this turn ran
                }
                _exitScheduled = false;
                if (_disposed || _exiting || !CanExit())
                {
                    return;
                }
                _exiting = true;
                _instance?.StopAccepting();
                StopListening();
                InstanceTrace.Write("app.exit.commit", null);
                _app.Shutdown(0);
            }));
    }

    /// <summary>
    /// A null _cards fails the pattern, so exit waits for Start; screenshot runs never exit here.
    /// </summary>
    bool CanExit() =>
        _linksInFlight == 0 &&
        _home == null &&
        _cards is { HasOpenWindows: false, IsWorking: false } &&
        !_queue.IsBusy &&
        _request.ScreenshotPath == null;

    void StopListening()
    {
        try
        {
            _pipeStop.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already gone.
        }
    }

    /// <summary>
    /// The art scale is captured now; the background write loads the stored settings fresh and
    /// changes only ArtScale. Chaining keeps writes in call order, and screenshot runs never write.
    /// </summary>
    void SaveSettings()
    {
        if (_request.ScreenshotPath != null)
        {
            return;
        }
        var artScale = _settings.ArtScale;
        var store = _services.SettingsStore;
        // TaskScheduler.Default runs the write off the UI thread; with no continuation options it
        // runs whatever state the previous write ended in.
        _settingsWrite = _settingsWrite.ContinueWith(
            _ =>
            {
                try
                {
                    var current = store.Load();
                    current.ArtScale = artScale;
                    store.Save(current);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // The UI must not die over its own settings file: the next
                    // start reads the last one that was saved.
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Idempotent through _disposed. Setting _exiting first stops close vetoes and refuses new
    /// links; the pipe is cancelled before its source is disposed; services go last, after
    /// everything built from them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _exiting = true;

        _instance?.StopAccepting();
        StopListening();
        _pipeStop.Dispose();

        _tray?.Dispose();
        _tray = null;
        _cards?.Dispose();
        _viewModel?.Dispose();
        (_trails as IDisposable)?.Dispose();
        try
        {
            // A faulted write surfaces as AggregateException; a timeout just returns after two
            // seconds.
            _settingsWrite.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // A lost settings write must not keep the process open.
        }
        _services.Dispose();
    }

    /// <summary>
    /// Joins the dev API base, an overridden data root and any policy warning with " · "; returns
    /// null when none apply, and a lone warning comes back as just its text.
    /// </summary>
    static string? DevelopmentInfo(DevEnvironment dev, WindowsServices services)
    {
        var parts = new List<string>();
        if (services.Policy.IsDevelopment)
        {
            parts.Add(services.Policy.ApiBase);
        }
        if (dev.DataRoot != null)
        {
            parts.Add(services.Paths.DataRoot);
        }
        if (services.PolicyWarning != null)
        {
            parts.Add(services.PolicyWarning);
        }
        return parts.Count != 0 ? string.Join(" · ", parts) : null;
    }
}

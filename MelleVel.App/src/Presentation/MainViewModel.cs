using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MelleVel.App.Hosting;
using MelleVel.App.Logic;
using MelleVel.Core.Settings;
using MelleVel.Windows;

namespace MelleVel.App.Presentation;

/// <summary>
/// The main window's state: Home, the grown-ups pages and the settings. Home and library work is
/// in MainViewModel.Home.cs and MainViewModel.Library.cs.
/// </summary>
internal sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly AppEnvironment _env;
    private readonly ITrailControl _trails;
    private readonly WindowsServices _services;
    private readonly AppSettings _settings;
    // Capture-only scenes; None outside a screenshot run.
    private readonly HomeScreenshotOptions _scene;
    private readonly SynchronizationContext? _ui;
    private readonly CancellationTokenSource _stop = new();

    private UiStrings _s;
    private bool _isGrownUps;
    private GrownUpsPage _page;
    private bool _navigationForward;
    private string? _busyText;
    // Changes running (RunChangeAsync and removals), and those of them that show the busy overlay.
    private int _changing;
    private int _busy;
    private Task _settingsWrite = Task.CompletedTask;
    private bool _started;
    private bool _disposed;

    public MainViewModel(AppEnvironment env, ITrailControl trails)
    {
        _env = env ?? throw new ArgumentNullException(nameof(env));
        _trails = trails ?? throw new ArgumentNullException(nameof(trails));
        _services = env.Services;
        // Read again rather than taken from the services, so a home opened a second time sees
        // what the first one saved.
        _settings = _services.SettingsStore.Load();
        _scene = env.IsScreenshotMode ? HomeScreenshotOptions.Read(DevEnvironment.SafeGet) : HomeScreenshotOptions.None;
        _ui = SynchronizationContext.Current;
        // A screenshot run may force the language, as it does for the cards.
        var forced = env.IsScreenshotMode ? CardPreviewHost.ForcedLanguage(DevEnvironment.FromProcess()) : null;
        _s = UiStrings.For(forced ?? UiLanguages.ResolveSetting(_settings.Language, env.UiCultureName));

        ShowHomeCommand = new RelayCommand(ShowHome);
        ShowGrownUpsCommand = new RelayCommand(p => { if (p is GrownUpsPage page) ShowGrownUps(page); });
        ShowSectionCommand = new RelayCommand(p =>
        {
            if (p is GrownUpsSection section) ShowGrownUps(GrownUpsNavigation.LandingPage(section));
        });
        GrownUpsBackCommand = new RelayCommand(GoBack);
        OpenSiteCommand = new RelayCommand(() => OpenUrl(SiteLinks.HomeWithWindowsDestination));
        ShowAboutCommand = new RelayCommand(ShowAbout);
        RestoreDefaultCommand = new RelayCommand(RestoreDefault, () => !IsChangingSystem);
        InitializeHome();
        InitializeLibrary();

        if (_scene.Page is { } page)
        {
            _isGrownUps = true;
            _page = page;
        }
    }

    // ------------------------------------------------------------ events ---

    /// <summary>Raised after <see cref="IsGrownUps"/> or <see cref="Page"/> changed.</summary>
    public event EventHandler? NavigationChanged;

    /// <summary>Asks the window to come to the front.</summary>
    public event EventHandler? ActivationRequested;

    /// <summary>The user wants the trail on; the session picks the card for it.</summary>
    public event EventHandler? TrailOnRequested;

    // ----------------------------------------------------------- general ---

    public UiStrings S
    {
        get => _s;
        private set
        {
            if (ReferenceEquals(_s, value)) return;
            _s = value;
            // Every text on the page follows the language, so every binding is refreshed.
            RefreshTexts();
            OnAllPropertiesChanged();
        }
    }

    public string VersionText => _env.VersionText;

    /// <summary>The development badge, or empty outside a development setup.</summary>
    public string DevelopmentText =>
        _env.DevelopmentInfo == null ? "" : S.Format(S.DevBadgeFormat, _env.DevelopmentInfo);

    public bool HasDevelopmentText => _env.DevelopmentInfo != null;

    public string DataFolder => _services.Paths.DataRoot;

    public string DataFolderText => S.Format(S.HomeDataFolderFormat, DataFolder);

    /// <summary>The high-contrast scene of a screenshot run.</summary>
    public bool PreviewHighContrast => _scene.HighContrast;

    /// <summary>Text for the busy overlay, or null when nothing is running.</summary>
    public string? BusyText
    {
        get => _busyText;
        private set => SetProperty(ref _busyText, value);
    }

    /// <summary>A change to the system or the library is running; the window must not close.</summary>
    public bool IsChangingSystem => _changing > 0;

    // -------------------------------------------------------- navigation ---

    public bool IsGrownUps => _isGrownUps;

    public GrownUpsPage Page => _page;

    public bool IsLibrarySection => _isGrownUps && GrownUpsNavigation.SectionOf(_page) == GrownUpsSection.Library;

    /// <summary>Whether the last navigation went forward, for the page transition.</summary>
    public bool NavigationForward => _navigationForward;

    public ICommand ShowHomeCommand { get; }

    /// <summary>Parameter: a <see cref="GrownUpsPage"/>.</summary>
    public ICommand ShowGrownUpsCommand { get; }

    /// <summary>Parameter: a <see cref="GrownUpsSection"/>; opens its landing page.</summary>
    public ICommand ShowSectionCommand { get; }

    public ICommand GrownUpsBackCommand { get; }

    public ICommand OpenSiteCommand { get; }

    public void RequestActivation() => ActivationRequested?.Invoke(this, EventArgs.Empty);

    public void ShowGrownUps(GrownUpsPage page)
    {
        if (_isGrownUps && _page == page) return;
        // Home counts as before every grown-ups page.
        var forward = !_isGrownUps || GrownUpsNavigation.IsForward(_page, page);
        _isGrownUps = true;
        _page = page;
        Navigated(forward);
    }

    private void ShowHome()
    {
        if (!_isGrownUps) return;
        _isGrownUps = false;
        Navigated(forward: false);
    }

    private void GoBack()
    {
        // A detail page steps back to its overview; an overview goes Home.
        if (_isGrownUps && GrownUpsNavigation.Parent(_page) is { } parent) ShowGrownUps(parent);
        else ShowHome();
    }

    private void Navigated(bool forward)
    {
        _navigationForward = forward;
        OnPropertyChanged(nameof(IsGrownUps));
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(IsLibrarySection));
        OnPropertyChanged(nameof(NavigationForward));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------- settings ---

    public double ArtScale
    {
        get => _settings.ArtScale;
        set
        {
            value = ArtScaleChoice.ValidOrDefault(value);
            if (Math.Abs(_settings.ArtScale - value) < 0.000000001) return;
            _settings.ArtScale = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ArtScalePercent));
            OnPropertyChanged(nameof(ArtScaleLabel));
            OnArtScaleChanged();
            SaveSettings();
        }
    }

    /// <summary>The size slider, 50 to 100 in steps of 5.</summary>
    public double ArtScalePercent
    {
        get => ArtScale * 100.0;
        set => ArtScale = ArtScaleChoice.FromPercent(value);
    }

    public string ArtScaleLabel => ArtScaleChoice.Label(ArtScale);

    public LanguageChoice Language
    {
        get => UiLanguages.ChoiceFromSetting(_settings.Language);
        set
        {
            var setting = UiLanguages.SettingFromChoice(value);
            if (setting == _settings.Language) return;
            _settings.Language = setting;
            // The trail controller names its presets from the services' copy.
            _services.Settings.Language = setting;
            SaveSettings();
            S = UiStrings.For(UiLanguages.Resolve(value, _env.UiCultureName));
        }
    }

    /// <summary>The choices for a language list: bind SelectedValue to <see cref="Language"/>.</summary>
    public IReadOnlyList<LanguageOption> LanguageOptions => new[]
    {
        new LanguageOption(LanguageChoice.System, S.LanguageSystem),
        new LanguageOption(LanguageChoice.English, S.LanguageEnglish),
        new LanguageOption(LanguageChoice.Ukrainian, S.LanguageUkrainian),
    };

    /// <summary>Writes or removes the Windows start-up entry, which also brings the trail back.</summary>
    public bool StartWithWindows
    {
        get => _settings.StartWithWindows;
        set
        {
            if (value == _settings.StartWithWindows || !CanChangeStartWithWindows) return;
            _settings.StartWithWindows = SetAutostart(value);
            OnPropertyChanged();
            SaveSettings();
        }
    }

    public bool CanChangeStartWithWindows =>
        !_env.IsScreenshotMode && _env.ExecutablePath != null && _trails.Policies.IsAutostartAllowed;

    public bool StartMinimized
    {
        get => _settings.StartMinimized;
        set
        {
            if (value == _settings.StartMinimized) return;
            _settings.StartMinimized = value;
            OnPropertyChanged();
            SaveSettings();
        }
    }

    public bool CloseToTray
    {
        get => _settings.CloseToTray;
        set
        {
            if (value == _settings.CloseToTray) return;
            _settings.CloseToTray = value;
            OnPropertyChanged();
            SaveSettings();
        }
    }

    /// <summary>A machine policy, when set, decides; else the saved choice.</summary>
    public bool TrailsAllowed
    {
        get => _trails.Policies.TrailsAllowed switch
        {
            MelleVel.Core.Trails.PolicySetting.Enabled => true,
            MelleVel.Core.Trails.PolicySetting.Disabled => false,
            _ => _settings.TrailsAllowed,
        };
        set
        {
            if (value == _settings.TrailsAllowed) return;
            _settings.TrailsAllowed = value;
            OnPropertyChanged();
            SaveSettings();
            RefreshTrail();
        }
    }

    /// <summary>What a trail cannot do, for the settings' trails section.</summary>
    public string[] TrailLimits => S.TrailLimits();

    /// <summary>False while a change runs, and when a policy decides for the whole computer.</summary>
    public bool CanChangeTrailsAllowed =>
        !IsChangingSystem && _trails.Policies.TrailsAllowed == MelleVel.Core.Trails.PolicySetting.NotConfigured;

    /// <summary>Waits for every settings write queued so far, and for removals being committed.</summary>
    public Task FlushSettingsAsync() => Task.WhenAll(_settingsWrite, _removals);

    private void SaveSettings()
    {
        // A screenshot run never writes settings.
        if (_env.IsScreenshotMode) return;
        // Each write saves the settings as they were at its own call, one write at a time, away
        // from the UI thread.
        var snapshot = _settings.Clone();
        var store = _services.SettingsStore;
        _settingsWrite = _settingsWrite.ContinueWith(
            _ =>
            {
                try
                {
                    store.Save(snapshot);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // The next start reads the last file that was saved.
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private bool SetAutostart(bool enabled)
    {
        try
        {
            return new AutostartRegistration(_services.UserRegistry).Set(enabled, _env.ExecutablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or SecurityException)
        {
            // The entry stays as it was, and the switch shows that.
            return !enabled;
        }
    }

    // ------------------------------------------------- about and restore ---

    public ICommand ShowAboutCommand { get; }

    public ICommand RestoreDefaultCommand { get; }

    private void ShowAbout()
    {
        _env.Dialogs.ShowAbout(new AboutViewModel(
            S, VersionText, DataFolder,
            openDataFolder: () => OpenFolder(DataFolder),
            openSite: () => OpenUrl(SiteLinks.Home)));
    }

    private void RestoreDefault()
    {
        var s = S;
        var question = new MessageViewModel(
            s,
            new MessageContent(Tone.Warning, s.RestoreDefaultConfirmTitle, s.RestoreDefaultConfirmBody),
            s.RestoreDefaultConfirmButton, s.Cancel, primaryIsDanger: true);
        if (_env.Dialogs.ShowMessage(question) != MessageChoice.Primary) return;
        _ = RunChangeAsync(s.BusyRestoring, async () =>
        {
            var service = _services.SchemeService;
            var result = await Task.Run(() => service.RestoreWindowsDefault()).ConfigureAwait(true);
            ShowMessage(OutcomePresenter.ForRestoreDefault(result, s));
        });
    }

    /// <summary>
    /// Runs one change to the system through the shared queue, with the busy overlay up and the
    /// window held open, then reads the new state. A screenshot run changes nothing.
    /// </summary>
    private async Task RunChangeAsync(string busyText, Func<Task> change)
    {
        if (_env.IsScreenshotMode) return;
        _changing++;
        _busy++;
        BusyText = busyText;
        ChangingChanged();
        try
        {
            await _env.Queue.Enqueue(change).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowMessage(OutcomePresenter.ForException(ex, S));
        }
        finally
        {
            _changing--;
            if (--_busy == 0) BusyText = null;
            ChangingChanged();
        }
        RefreshAfterExternalChange();
    }

    private void ChangingChanged()
    {
        OnPropertyChanged(nameof(IsChangingSystem));
        OnPropertyChanged(nameof(CanChangeTrailsAllowed));
        ((RelayCommand)RestoreDefaultCommand).RaiseCanExecuteChanged();
        ((RelayCommand)BackToNormalCommand).RaiseCanExecuteChanged();
    }

    private void ShowMessage(MessageContent? content)
    {
        if (content == null || _disposed) return;
        _env.Dialogs.ShowMessage(new MessageViewModel(S, content, S.Ok, null));
    }

    // --------------------------------------------------------- lifetime ---

    /// <summary>The first read of the status and the library; completed before <see cref="Start"/>.</summary>
    public Task InitialLoad { get; private set; } = Task.CompletedTask;

    /// <summary>The update check; completed before <see cref="Start"/>. A screenshot run waits for it.</summary>
    public Task UpdateCheck { get; private set; } = Task.CompletedTask;

    /// <summary>Starts the first load, the update check and the link handler repair, once.</summary>
    public void Start()
    {
        if (_started || _disposed) return;
        _started = true;
        _trails.StateChanged += OnTrailStateChanged;
        InitialLoad = LoadAsync();
        UpdateCheck = CheckForUpdateAsync();
        RepairProtocol();
    }

    /// <summary>Reads the status and the library again after a card or a change of ours.</summary>
    public void RefreshAfterExternalChange()
    {
        if (!_started || _disposed) return;
        _ = LoadAsync();
        RefreshTrail();
    }

    /// <summary>Previews follow the DPI of the monitor the window is on.</summary>
    public void SetDpiScale(double scale)
    {
        if (double.IsNaN(scale) || scale <= 0) return;
        _dpiScale = scale;
        OnDpiScaleChanged();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _trails.StateChanged -= OnTrailStateChanged;
        _stop.Cancel();
        // Removals held for undo are not lost with the window.
        CommitPendingRemovalsNow();
    }

    private void RepairProtocol()
    {
        // Only the installed copy owns the mellevel:// handler.
        var exe = _env.ExecutablePath;
        if (_env.IsScreenshotMode || !_env.IsInstalledCopy || exe == null) return;
        _ = Task.Run(() =>
        {
            try
            {
                var registration = new ProtocolRegistration(_services.UserRegistry);
                if (InstallLocation.NeedsProtocolRepair(registration.GetStatus(exe)))
                {
                    registration.Register(exe);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or SecurityException)
            {
                // Links from the browser keep failing until the next start tries again.
            }
        });
    }

    // ----------------------------------------------------------- helpers ---

    /// <summary>Runs on the UI thread: at once when already there, else posted to it.</summary>
    private void OnUi(Action action)
    {
        if (_ui == null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    private void OpenUrl(string url)
    {
        // The same rule as the session's: only SiteLinks pages, and never in a screenshot run.
        if (_env.IsScreenshotMode || !SiteLinks.TryGetPageUrl(url, out var page)) return;
        AppSession.Launch(page.AbsoluteUri);
    }

    private void OpenFolder(string folder)
    {
        if (_env.IsScreenshotMode || !Directory.Exists(folder)) return;
        AppSession.Launch(folder);
    }
}

/// <summary>One row of the language list.</summary>
internal sealed class LanguageOption
{
    public LanguageOption(LanguageChoice choice, string name)
    {
        Choice = choice;
        Name = name;
    }

    public LanguageChoice Choice { get; }
    public string Name { get; }
}

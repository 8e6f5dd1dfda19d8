using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Presentation;

// Home: the status card and its repairs, the trail switch, the My cursors row and the update banner.
internal sealed partial class MainViewModel
{
    private SchemeStatus? _status;
    private StatusCard _statusCard = StatusCard.Empty;
    private TrailSwitchState _trail = null!;
    private ClientInfo? _clientInfo;
    private Banner? _updateBanner;
    private IReadOnlyList<NoticeItem> _notices = Array.Empty<NoticeItem>();

    private void InitializeHome()
    {
        RecentItems = new ObservableCollection<LibraryItemViewModel>();
        StatusActionCommand = new RelayCommand(() => _ = ActAsync(_statusCard.Action));
        // Also the About page's Update button, which stays after the banner is dismissed.
        UpdateActionCommand = new RelayCommand(() => OpenUrl(SiteLinks.DownloadPage));
        DismissUpdateCommand = new RelayCommand(() => UpdateBanner = null);
        BackToNormalCommand = new RelayCommand(() => _ = RestorePreviousAsync(), () => !IsChangingSystem);
        ToggleTrailCommand = new RelayCommand(ToggleTrail);
        // Before the first read the card shows only what is known without one.
        _statusCard = StatusCard.From(null, _env.IsElevated, _s);
        _trail = TrailSwitchState.From(ReadTrail(), TrailsAllowed, _s);
    }

    // ------------------------------------------------------------ status ---

    /// <summary>The repair card; hidden when there is nothing to say.</summary>
    public StatusCard StatusCard
    {
        get => _statusCard;
        private set
        {
            _statusCard = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(YourArrow));
            OnPropertyChanged(nameof(YourHand));
            HomeLayoutChanged();
        }
    }

    /// <summary>The card's own button: apply again, or return the previous cursors.</summary>
    public ICommand StatusActionCommand { get; private set; } = null!;

    /// <summary>"Back to normal": the previous cursors, and the trail off.</summary>
    public ICommand BackToNormalCommand { get; private set; } = null!;

    /// <summary>What the system shows now, in one line.</summary>
    public string CurrentPairText =>
        _status != null && StatusPresenter.AppliedPairIds(_status).Count > 0
            ? S.Format(S.HomeCurrentPairFormat, StatusPresenter.DescribeApplied(_status.Roles, S))
            : S.HomeStandardPointers;

    /// <summary>The "Yours" row of a Replaced or FilesMissing card, when the pair is still here.</summary>
    public LibraryItemViewModel? YourArrow => Find(_statusCard.YourArrowPairId);

    public LibraryItemViewModel? YourHand => Find(_statusCard.YourHandPairId);

    /// <summary>The website button belongs to the calm Home only.</summary>
    public bool ShowsWebsiteButton => HomeCopy.ShowsWebsiteButton(_statusCard, _trail);

    /// <summary>The trail's status line, unless the status card takes its place.</summary>
    public string TrailStatusText => HomeCopy.TrailStatus(_statusCard, _trail);

    public bool HasTrailStatusText => TrailStatusText.Length > 0;

    private async Task ActAsync(BannerAction action)
    {
        switch (action)
        {
            case BannerAction.ApplyAgain:
                await ReapplyAsync().ConfigureAwait(true);
                return;
            case BannerAction.RestorePrevious:
                await RestorePreviousAsync().ConfigureAwait(true);
                return;
        }
    }

    /// <summary>Lays out again the roles another program replaced, each at the scale it had.</summary>
    private Task ReapplyAsync()
    {
        var status = _status;
        if (status == null || StatusPresenter.PlanReapply(status).Count == 0) return Task.CompletedTask;
        var s = S;
        var services = _services;
        var fallbackScale = ArtScale;
        return RunChangeAsync(s.BusyApplying, async () =>
        {
            var failure = await Task.Run(() =>
            {
                // Each role at its journaled scale, as an undo brings it back.
                var scales = new CardSession.UndoAction(
                    UndoPlan.None, CardSession.Snapshot.ReadScales(services), fallbackScale);
                foreach (var step in StatusPresenter.PlanReapply(status))
                {
                    if (!services.Library.TryGet(step.PairId, out var entry)) continue;
                    var result = services.SchemeService.Apply(
                        new ApplyRequest(entry, step.Roles, scales.ScaleFor(step.Roles)));
                    if (!result.Succeeded) return result;
                }
                return null;
            }).ConfigureAwait(true);
            if (failure != null) ShowMessage(OutcomePresenter.ForApply(failure, s));
        });
    }

    private async Task RestorePreviousAsync()
    {
        // The card session restores, shows the toast with its undo and reports a failure.
        if (_env.IsScreenshotMode) return;
        await _env.Cards.RestoreAsync().ConfigureAwait(true);
        RefreshAfterExternalChange();
    }

    private void SetStatus(SchemeStatus? status)
    {
        _status = status;
        StatusCard = StatusCard.From(status, _env.IsElevated, S);
        OnPropertyChanged(nameof(CurrentPairText));
    }

    // ------------------------------------------------------------- trail ---

    /// <summary>The Home trail row: its switch, status line and help.</summary>
    public TrailSwitchState Trail
    {
        get => _trail;
        private set
        {
            _trail = value;
            OnPropertyChanged();
            HomeLayoutChanged();
        }
    }

    /// <summary>Turns a running trail off, or asks for one to be turned on.</summary>
    public ICommand ToggleTrailCommand { get; private set; } = null!;

    private void ToggleTrail()
    {
        if (_trail.IsOn)
        {
            if (!_env.IsScreenshotMode) _ = _env.Cards.TurnTrailOffAsync();
            return;
        }
        if (_trail.IsEnabled || _trail.Availability == TrailAvailability.NotInThisVersion)
        {
            // The session shows the trail card, or the newer-version card.
            TrailOnRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private TrailUiState ReadTrail() => _scene.SimulatedTrail ?? _trails.GetState();

    private void RefreshTrail() => Trail = TrailSwitchState.From(ReadTrail(), TrailsAllowed, S);

    private void OnTrailStateChanged(object? sender, EventArgs e) => OnUi(() => { if (!_disposed) RefreshTrail(); });

    private void HomeLayoutChanged()
    {
        OnPropertyChanged(nameof(ShowsWebsiteButton));
        OnPropertyChanged(nameof(TrailStatusText));
        OnPropertyChanged(nameof(HasTrailStatusText));
    }

    // ------------------------------------------------------- recent row ---

    /// <summary>My cursors: what is on now, then recently used, then the rest of the library.</summary>
    public ObservableCollection<LibraryItemViewModel> RecentItems { get; private set; } = null!;

    public bool HasRecentItems => RecentItems.Count > 0;

    /// <summary>
    /// Remembers the pairs the system uses now as the Home pairs, and moves them to the front of
    /// the recent list, when an apply changed them.
    /// </summary>
    private void RememberApplied(SchemeStatus? status)
    {
        if (status == null) return;
        var arrow = UndoPlan.OurPair(status, CursorRole.Arrow);
        var hand = UndoPlan.OurPair(status, CursorRole.Hand);
        if ((arrow == null && hand == null) ||
            (arrow == _settings.HomeArrowPairId && hand == _settings.HomeHandPairId))
        {
            return;
        }
        _settings.HomeArrowPairId = arrow;
        _settings.HomeHandPairId = hand;
        var recent = _settings.RecentPairIds;
        if (hand is { } handId) recent = RecentPairs.Touch(recent, handId, AppSettingsMaxRecent);
        if (arrow is { } arrowId) recent = RecentPairs.Touch(recent, arrowId, AppSettingsMaxRecent);
        _settings.RecentPairIds = recent;
        SaveSettings();
    }

    private const int AppSettingsMaxRecent = MelleVel.Core.Settings.AppSettings.MaxRecentPairs;

    private void RebuildRecent()
    {
        // What is on now comes from the live status; before the first read, from the pairs last
        // seen in use.
        var arrow = _status != null ? UndoPlan.OurPair(_status, CursorRole.Arrow) : _settings.HomeArrowPairId;
        var hand = _status != null ? UndoPlan.OurPair(_status, CursorRole.Hand) : _settings.HomeHandPairId;
        var applied = new List<long>();
        if (arrow is { } arrowId) applied.Add(arrowId);
        if (hand is { } handId) applied.Add(handId);
        var ids = RecentPairs.ForHome(_visibleIds, _settings.RecentPairIds, applied);
        RecentItems.Clear();
        foreach (var id in ids)
        {
            if (Find(id) is { } item) RecentItems.Add(item);
        }
        OnPropertyChanged(nameof(HasRecentItems));
    }

    // ----------------------------------------------------------- update ---

    /// <summary>The update banner, or null when there is nothing to offer.</summary>
    public Banner? UpdateBanner
    {
        get => _updateBanner;
        private set
        {
            if (SetProperty(ref _updateBanner, value)) OnPropertyChanged(nameof(HasUpdateBanner));
        }
    }

    public bool HasUpdateBanner => _updateBanner != null;

    public bool IsUpdateAvailable => _clientInfo != null && _clientInfo.IsUpdateAvailable(_env.Version);

    /// <summary>The service's notices, at most three.</summary>
    public IReadOnlyList<NoticeItem> Notices
    {
        get => _notices;
        private set => SetProperty(ref _notices, value);
    }

    public ICommand UpdateActionCommand { get; private set; } = null!;

    public ICommand DismissUpdateCommand { get; private set; } = null!;

    private async Task CheckForUpdateAsync()
    {
        ApiResult<ClientInfo> result;
        try
        {
            result = await _services.Api.GetClientInfoAsync(_stop.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (_disposed || !result.IsOk) return;
        _clientInfo = result.Value;
        PresentUpdate();
    }

    private void PresentUpdate()
    {
        if (_clientInfo == null) return;
        UpdateBanner = UpdatePresenter.UpdateBanner(_clientInfo, _env.Version, S);
        Notices = UpdatePresenter.Notices(_clientInfo);
        OnPropertyChanged(nameof(IsUpdateAvailable));
    }

    /// <summary>Everything worded from a result is worded again in the new language.</summary>
    private void RefreshTexts()
    {
        _statusCard = StatusCard.From(_status, _env.IsElevated, _s);
        _trail = TrailSwitchState.From(ReadTrail(), TrailsAllowed, _s);
        if (_clientInfo != null && _updateBanner != null)
        {
            _updateBanner = UpdatePresenter.UpdateBanner(_clientInfo, _env.Version, _s);
        }
        RefreshLibraryTexts();
    }
}

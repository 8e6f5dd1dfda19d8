/*
 * Runs the tray app's single confirm card and its toast for cursor pairs, cursor trails, restores
 * and incoming links, with all state kept on the UI thread. Requests come in through the public
 * Confirm, Restore and TurnTrailOff methods or through HandleLink. Each then goes through
 * CardFlow, which holds the stage and a sequence number, and LinkSupersession, which hands out
 * tickets. Async loaders then fetch, build previews and show a page in the one ConfirmApplyWindow.
 * Loaders check their ticket and sequence again after each await, so results for a superseded or
 * closed card are dropped. Applies take a Snapshot inside an OperationQueue work item and turn it
 * into an UndoAction, offered on the Done page or in a toast, of which ToastQueue shows one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelleVel.App.Hosting;
using MelleVel.App.Imaging;
using MelleVel.App.Logic;
using MelleVel.App.Views;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;
using MelleVel.Core.Trails;
using MelleVel.Trails.Presets;
using MelleVel.Windows;

namespace MelleVel.App.Presentation;

/// The single combined card in the tray app: the confirm window, every
/// loading and failure state, the in-window Done state, and the toasts.
/// One instance is owned by the tray host on the UI thread; all state
/// lives there.
internal sealed class CardSession : IDisposable
{
    /// <summary>
    /// Frame width used for previews and try cursors when probing the arrow cursor fails or reports
    /// a width outside 16 to 256.
    /// </summary>
    private const int DefaultFrameSize = 32;

    private readonly WindowsServices _services;
    private readonly OperationQueue _queue;
    private readonly ITrailControl _trails;
    private readonly ICardHost _host;
    /// <summary>
    /// When true, every path that would change Windows settings returns early, and RunSchemeAsync
    /// throws, so previews can be shown without touching the system.
    /// </summary>
    private readonly bool _screenshot;

    /// <summary>
    /// Monotonic clock behind Now; the router's decline records and the toast queue's dwell and
    /// pause timing are all measured against it.
    /// </summary>
    private readonly Stopwatch _time = Stopwatch.StartNew();
    /// <summary>
    /// Decides what each incoming link does, given the policy flag and the time of earlier declines
    /// recorded through RecordDecline.
    /// </summary>
    private readonly LinkRouter _router = new();
    /// <summary>
    /// Each Supersede call issues a new ticket; async work holds its ticket and stops once
    /// IsCurrent turns false, so only the newest load or link keeps going.
    /// </summary>
    private readonly LinkSupersession _downloads = new();
    /// <summary>
    /// Holds the open card's request, stage and sequence number; callbacks carry the sequence they
    /// were created with and are ignored once it no longer matches.
    /// </summary>
    private readonly CardFlow<CardRequest> _flow = new();
    private readonly ToastQueue<ToastPayload> _toasts;
    /// <summary>
    /// Polls the toast queue for expiry; started by ShowToast and stopped by OnToastTick once no
    /// toast is current.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;

    private ConfirmApplyWindow? _window;
    private CardViewModel? _card;
    private ToastWindow? _toastWindow;
    /// <summary>
    /// Count of in-flight link applies, saves, restores, trail-off runs and toast undos; each path
    /// increments before its first await and decrements in a finally, so IsWorking stays true while
    /// any of them runs.
    /// </summary>
    private int _working;
    private bool _disposed;

    public CardSession(WindowsServices services, OperationQueue queue, ITrailControl trails,
        ICardHost host, bool screenshotMode)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _trails = trails ?? throw new ArgumentNullException(nameof(trails));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _screenshot = screenshotMode;

        // The Windows user's setting, never shorter than the quick-undo window.
        var dwell = ToastTiming.Dwell(CardNativeMethods.MessageDurationSeconds());
        if (dwell < QuickUndo.DefaultWindow) dwell = QuickUndo.DefaultWindow;

        _toasts = new ToastQueue<ToastPayload>(dwell);
        // Background priority keeps the 200 ms poll behind input and rendering; an expiring toast
        // can therefore outlive its dwell by up to one interval.
        _toastTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _toastTimer.Tick += (_, _) => OnToastTick();
    }

    /// Tray menu state changed (card opened or closed, apply in flight).
    public event EventHandler? StateChanged;

    /// Windows changed which scheme is current: gallery, Preview, reload.
    public event EventHandler? SchemeChanged;

    /// The card can take foreground and read its factual summary.
    public event EventHandler<Window>? CardShown;

    /// <summary>
    /// True while the card window or the toast window exists; each is set to null in its Closed
    /// handling.
    /// </summary>
    public bool HasOpenWindows => _window is not null || _toastWindow is not null;

    /// <summary>
    /// Counts both untracked background work and a busy card stage such as applying or undoing.
    /// </summary>
    public bool IsWorking => _working > 0 || _flow.IsBusy;

    public Window? CardWindow => _window;

    /// The stage of the open card; <see cref="CardStage.Closed"/> when closed.
    public CardStage Stage => _flow.Stage;

    private TimeSpan Now => _time.Elapsed;

    /// <summary>
    /// Read fresh on every use, so a language change shows on the next page; async methods copy it
    /// into a local once so one operation uses a single set of strings.
    /// </summary>
    private UiStrings S => _host.Strings;

    // ------------------------------------------------------------- entry ---

    /// Open the card for a library entry in the given mode.
    public void ConfirmEntry(LibraryEntry entry, ApplyMode mode)
    {
        // A known entry is carried in the request, so LoadPairAsync skips the fetch and goes
        // straight to role selection and preview.
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        Open(CardRequest.Pair(entry.Id, mode, fromLink: false, entry: entry));
    }

    /// Open the card for a pair by id, fetching it first.
    public void ConfirmPair(long pairId, ApplyMode mode)
    {
        // No entry is passed, so LoadPairAsync fetches the pair through the provider before
        // previewing it.
        Open(CardRequest.Pair(pairId, mode, fromLink: false, entry: null));
    }

    public void ConfirmTrail(string presetId)
    {
        // NumberStyles.None rejects signs, spaces and separators: "12" opens trail 12, while "0",
        // "-3", " 5" and "abc" return without opening anything.
        if (!long.TryParse(presetId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id < 1) return;
        Open(CardRequest.Trail(id, fromLink: false));
    }

    /// Open the newer-version card (the Preview menu path).
    public void ShowNewerVersionCard() => Open(CardRequest.NewerVersion(fromLink: false));

    /// <summary>
    /// Menu path: with fromLink false a restore that finds nothing to undo still shows a Restored
    /// toast.
    /// </summary>
    public Task RestoreAsync() => RestoreCoreAsync(fromLink: false);

    public Task TurnTrailOffAsync() => TurnTrailOffCoreAsync(fromLink: false);

    public void Dispose()
    {
        // Dispose can be called more than once; the flag also makes every entry point and
        // ShowToast stop doing work afterwards.
        if (_disposed) return;
        _disposed = true;
        // The timer stops first so no tick can expire or hide a toast while teardown runs.
        _toastTimer.Stop();
        _downloads.Dispose();

        var current = _toasts.Current;
        // Dismissing the current toast and running its expiry action gives its owner the same end
        // as a timed-out toast; Expire clears the handler, so it cannot run twice.
        if (current is not null && _toasts.Dismiss(current.Id))
            current.Payload.Expire();

        _card?.DisposePage();
        if (_window is not null)
        {
            var window = _window;
            // _window is cleared before ForceClose, so OnWindowClosed sees a sender that no longer
            // matches and returns without dismissing the flow or raising StateChanged.
            _window = null;
            window.ForceClose();
        }

        // The toast window's Closed handler clears _toastWindow and raises StateChanged.
        _toastWindow?.Close();
    }

    // ------------------------------------------------------------ links ---

    /// Route one incoming link.
    public void HandleLink(MelleVelLink link)
    {
        if (link is null) throw new ArgumentNullException(nameof(link));
        if (_disposed) return;

        // Policies are read again for each link, so a machine policy change applies to the next
        // link; a registry failure is read as NotConfigured.
        var policies = ReadPolicies();
        var route = _router.Route(link, policies.AreApplyLinksAllowed, Now);

        switch (route)
        {
            case LinkRoute.ShowHome:
                _host.ShowHome();
                break;
            case LinkRoute.ApplyPair:
                // Fire and forget: ApplyPairFromLinkAsync catches its own failures and reports
                // them as a toast.
                _ = ApplyPairFromLinkAsync(link.PairId, link.Mode);
                break;
            case LinkRoute.ConfirmTrail:
                Open(CardRequest.Trail(link.TrailId, fromLink: true));
                break;
            case LinkRoute.SavePair:
                // A save gets a fresh ticket, so any earlier link fetch or card load still waiting
                // sees its ticket go stale and stops.
                _ = SavePairAsync(link.PairId, _downloads.Supersede());
                break;
            case LinkRoute.NewerVersion:
                Open(CardRequest.NewerVersion(fromLink: true));
                break;
            case LinkRoute.Restore:
                _ = RestoreCoreAsync(fromLink: true);
                break;
            case LinkRoute.TrailOff:
                _ = TurnTrailOffCoreAsync(fromLink: true);
                break;
        }

        // Raised after every link, including routes that match no case, so the tray menu refreshes
        // its enabled items.
        RaiseStateChanged();
    }

    // ------------------------------------------------------------- card ---

    private void Open(CardRequest request)
    {
        if (_disposed) return;

        // A trail this version cannot show goes straight to the newer-version
        // note: the card gets no fetch and no Confirm.
        var initial = request.Kind == CardRequestKind.NewerVersion
            ? CardStage.NewerVersion
            : CardStage.Loading;
        // When trails are not available in this version, the trail request skips the fetch and
        // opens on the newer-version note.
        if (request.Kind == CardRequestKind.Trail && _trails.GetState().Availability == TrailAvailability.NotInThisVersion)
            initial = CardStage.NewerVersion;

        // A deferred request is held by the flow while the open card is busy; FinishApply or
        // FinishUndo return it later and it is started then. A link still brings the busy card
        // forward.
        if (_flow.Open(request, initial) == CardOpenResult.Deferred)
        {
            if (request.FromLink) ActivateCard();
            return;
        }

        Start(request, initial);
    }

    private void Start(CardRequest request, CardStage initial)
    {
        // Superseding first makes loads for any earlier request drop their results when they
        // resume.
        var ticket = _downloads.Supersede();
        // Read after CardFlow.Open, so this number identifies the request being started; every
        // callback built below compares against it.
        var sequence = _flow.Sequence;
        // Must come before the stage is shown, because it creates _card when no window exists yet.
        EnsureWindow(request);

        if (initial == CardStage.NewerVersion)
        {
            ShowProblem(ProblemKind.NewerVersion, S.Format(S.KidsUpdateDetailsFormat, AppInfoVersion()), sequence);
        }
        else
        {
            _card!.Show(CardStage.Loading, ConfirmApplyViewModel.Loading(S,
                request.Kind == CardRequestKind.Trail, RequestClose));
            // Loading is shown at once and the fetch continues in the background; its result
            // replaces this page if ticket and sequence still match.
            if (request.Kind == CardRequestKind.Trail)
                _ = LoadTrailAsync(request, sequence, ticket);
            else
                _ = LoadPairAsync(request, sequence, ticket);
        }

        if (request.FromLink) ActivateCard();
    }

    /// Create the one card window once; every stage swaps its content.
    private void EnsureWindow(CardRequest request)
    {
        // The window is reused across requests; only the strings are refreshed so a language
        // change shows on the new page.
        if (_window is not null)
        {
            _card!.S = S;
            return;
        }

        _card = new CardViewModel(S, RequestClose);
        var window = new ConfirmApplyWindow(_card);
        var home = _host.HomeWindow;
        // Over a visible home window the card is owned by it and hidden from the taskbar;
        // otherwise it gets its own taskbar button and opens on the monitor under the pointer.
        if (home is not null && home.IsVisible)
        {
            window.Owner = home;
            window.ShowInTaskbar = false;
            window.PlaceOver(home, request.FromLink);
        }
        else
        {
            window.ShowInTaskbar = true;
            window.PlaceOnPointerMonitor();
        }

        // Setting Cancel while the flow is busy keeps the card open during apply and undo, so the
        // outcome page always has a window to land in.
        window.ClosingRequested += (_, e) =>
        {
            // Busy states veto the close chrome entirely; the few states with
            // real buttons decide in RequestClose.
            e.Cancel = _flow.IsBusy;
        };
        window.Closed += OnWindowClosed;
        // The handler passes this window, so CardShown hands out the window that actually
        // rendered.
        window.PageRendered += (_, _) => OnPageRendered(window);
        window.DpiScaleChanged += (_, scale) => SetDpiScale(scale);
        _window = window;
        // Shown before StateChanged, so the tray menu sees the card as open.
        window.Show();
        RaiseStateChanged();
    }

    private void ActivateCard()
    {
        var window = _window;
        if (window is null) return;
        // A minimized card would not come forward from Activate alone, so it is restored first.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Closed is also raised when ForceClose ends the window.
        if (!ReferenceEquals(sender, _window)) return;
        _window = null;

        // The close chrome reached here: an open offer from a link counts as
        // a decline.
        if (_flow.IsOpen)
        {
            if (_flow.IsOffer && (_flow.Current?.FromLink ?? false))
                _router.RecordDecline(Now);
            _flow.Dismiss();
        }

        // Releases the page's resources and drops the view model; the next request builds a new
        // window and view model in EnsureWindow.
        _card?.DisposePage();
        _card = null;
        RaiseStateChanged();
    }

    private void OnPageRendered(Window window)
    {
        // Stages with a finished face announce the card.
        var stage = _flow.Stage;
        // Loading, Applying and Undoing are left out, so CardShown is raised only once the card
        // holds a page with a final answer or a choice.
        if (stage == CardStage.Confirm || stage == CardStage.TrailConfirm ||
            stage == CardStage.TrailBlocked || stage == CardStage.Done ||
            stage == CardStage.Offline || stage == CardStage.Error ||
            stage == CardStage.NewerVersion)
        {
            CardShown?.Invoke(this, window);
        }
    }

    /// Escape / card close button: close unless the state takes a final answer.
    private void RequestClose()
    {
        // In stages where the flow refuses dismissal, Escape and the close button do nothing.
        if (!_flow.CanDismiss) return;
        // Only an offer that came from a link counts as a decline; the router is given the time so
        // it can weigh later links against it.
        if (_flow.IsOffer && (_flow.Current?.FromLink ?? false))
            _router.RecordDecline(Now);
        _flow.Dismiss();
        CloseWindow();
    }

    private void CloseWindow()
    {
        var window = _window;
        if (window is null) return;
        // The page is released before the window closes; OnWindowClosed then clears _card and
        // handles the flow.
        _card?.DisposePage();
        window.Close();
    }

    /// Keep the previews sharp when the card moves to a monitor with a
    /// different DPI.
    private void SetDpiScale(double scale)
    {
        // Only confirm pages carry cursor previews; problem and Done pages ignore DPI changes.
        if (_card?.Page is not ConfirmApplyViewModel page) return;
        page.Arrow?.SetDpiScale(scale);
        page.Hand?.SetDpiScale(scale);
    }

    // ------------------------------------------------------ confirm path ---

    /// Fetch the pair (if needed), preview it, and enter the confirm stage.
    private async Task LoadPairAsync(CardRequest request, int sequence, LinkTicket ticket)
    {
        // The strings are captured once, so the fetch language and the page text stay the same
        // even if the language changes mid-load.
        var s = S;
        LibraryEntry? entry = request.Entry;
        PairAcquireResult? acquired = null;
        Exception? failure = null;

        try
        {
            if (entry is null)
            {
                // The fetch runs as an OperationQueue work item, in line with applies and undos;
                // the ticket check inside skips it when a newer request arrived while it waited.
                await _queue.Enqueue(async () =>
                {
                    if (!ticket.IsCurrent) return;
                    acquired = await _services.PairProvider
                        .GetPairAsync(request.Id, UiLanguages.ApiLanguage(s.Language), ticket.Token)
                        .ConfigureAwait(true);
                }).ConfigureAwait(true);
                if (!ticket.IsCurrent) return;
                // A null result here means the work item returned early on a stale ticket, so the
                // load ends without a page.
                if (acquired is null) return; // cancelled for a newer link or close
                // A new pair may have been added to the library even when this
                // apply fails: refresh the menu now.
                SchemeChanged?.Invoke(this, EventArgs.Empty);
                entry = acquired.Entry;
            }
        }
        catch (OperationCanceledException) when (!ticket.IsCurrent)
        {
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // Both checks are needed: the ticket catches a newer load or link, and the sequence
        // catches a different card opened on the same flow.
        if (!ticket.IsCurrent || sequence != _flow.Sequence) return;

        if (failure is not null)
        {
            // The exception type and message are appended after a blank line so the error page
            // shows what failed.
            ShowFetchProblem(ProblemKind.Error,
                s.KidsErrorNothingChanged + "\n\n" + failure.GetType().Name + ": " + failure.Message,
                request, sequence);
            return;
        }

        if (entry is null)
        {
            // Offline means the fetch ran and reported either the API as offline or a network
            // error on the download; that case gets the Offline page, which offers the library
            // instead of a retry.
            var offline = acquired is not null &&
                          (acquired.ApiStatus == ApiStatus.Offline ||
                           acquired.DownloadStatus == PairDownloadStatus.NetworkError);
            var body = acquired is null
                ? s.KidsErrorNothingChanged
                : OutcomePresenter.ForFetchFailure(acquired, s).Body + Technical(acquired.Message);
            ShowFetchProblem(offline ? ProblemKind.Offline : ProblemKind.Error,
                offline ? s.KidsOfflineDetails : body, request, sequence);
            return;
        }

        // Picks which cursor roles the apply mode covers for this entry; on failure the
        // explanation is shown and no preview is built.
        if (!RoleSelection.TrySelect(entry, request.Mode, s, out var roles, out var explanation))
        {
            ShowFetchProblem(ProblemKind.Error, explanation!, request, sequence);
            return;
        }

        // The host's art scale is checked and replaced with the default when invalid; dpi falls
        // back to 1.0 when no window exists to measure.
        var scale = ArtScaleChoice.ValidOrDefault(_host.ArtScale);
        var dpi = _window is not null ? VisualTreeHelper.GetDpi(_window).DpiScaleX : 1.0;
        // Built on a worker thread, then presented on the UI thread.
        var preview = await Task.Run(() => PairPreview.Build(_services, entry!, roles!, scale, dpi, s))
            .ConfigureAwait(true);
        // Checked again after the build, since the card may have been closed or replaced
        // meanwhile; Show returning false means the flow rejected the Confirm stage, so nothing is
        // shown.
        if (!ticket.IsCurrent || sequence != _flow.Sequence || !_flow.Show(sequence, CardStage.Confirm)) return;
        // The request keeps the entry, roles and preview so that apply, redo and the scale control
        // can use them without fetching again.
        request.Loaded(entry!, roles!, preview);

        // A notice about where the pair came from is shown only when it was fetched; an entry
        // passed in directly has none.
        var notice = acquired is null ? null
            : OutcomePresenter.FetchNotice(acquired.Origin, s);
        // The callbacks capture this request and sequence, so a click from a stale page is refused
        // by the flow.
        var page = ConfirmApplyViewModel.ForPair(s, entry!, roles!, notice, request.FromLink, scale,
            preview.Arrow, preview.Hand,
            apply: () => _ = ApplyPairAsync(request, sequence),
            cancel: RequestClose,
            scaleChanged: newScale => OnScaleChanged(request, sequence, newScale));
        page.SetTryCursors(preview.TryArrow, preview.TryHand);
        _card?.Show(CardStage.Confirm, page);
    }

    /// Save one pair from a link without applying it.
    private async Task SavePairAsync(long pairId, LinkTicket ticket)
    {
        // Screenshot runs never save; the link is dropped without a toast.
        if (_disposed || _screenshot) return;

        // The card closes at once.
        if (_flow.CanDismiss)
        {
            _flow.Dismiss();
            CloseWindow();
        }

        _working++;
        RaiseStateChanged();
        try
        {
            var s = S;
            PairAcquireResult? acquired = null;
            await _queue.Enqueue(async () =>
            {
                if (!ticket.IsCurrent) return;
                acquired = await _services.PairProvider.GetPairAsync(pairId, UiLanguages.ApiLanguage(s.Language), ticket.Token)
                    .ConfigureAwait(true);
            }).ConfigureAwait(true);
            // After the wait a disposed session or newer ticket ends the save without a toast.
            if (_disposed || !ticket.IsCurrent) return;

            // A returned entry means the pair is in the library, so the gallery refreshes and an
            // Added toast shows with nothing to undo.
            if (acquired?.Entry is not null)
            {
                SchemeChanged?.Invoke(this, EventArgs.Empty);
                ShowToast(ToastKind.Added, undo: null);
            }
            else
            {
                ShowToast(ToastKind.AddFailed, undo: null);
            }
        }
        catch (OperationCanceledException) when (!ticket.IsCurrent)
        {
            // A newer link took over while the save was waiting for the file
            // queue; it owns the card and the work queue now.
        }
        catch (OperationCanceledException)
        {
            // One pair save only: never shut down the whole queue for it.
        }
        catch (Exception)
        {
            // Any other failure is reported as AddFailed and the finally still lowers the work
            // count.
            ShowToast(ToastKind.AddFailed, undo: null);
        }
        finally
        {
            _working--;
            RaiseStateChanged();
        }
    }

    /// Apply a pair straight from an apply-pair link, with no confirm card:
    /// it is fetched, saved, and applied at once, and undo is offered as a
    /// toast when there is something to undo.
    private async Task ApplyPairFromLinkAsync(long pairId, ApplyMode mode)
    {
        // Screenshot runs never apply; the link is dropped.
        if (_disposed || _screenshot) return;

        // A link closes any card that can be dismissed; the apply continues
        // as its own toast.
        if (_flow.CanDismiss)
        {
            _flow.Dismiss();
            CloseWindow();
        }

        // Taking a new ticket makes any load or save from an earlier link stop at its next check.
        var ticket = _downloads.Supersede();
        _working++;
        RaiseStateChanged();
        try
        {
            // Computed once, before waiting in the queue, so the fetch uses the language current
            // when the link arrived.
            var apiLanguage = UiLanguages.ApiLanguage(S.Language);
            PairAcquireResult? acquired = null;
            await _queue.Enqueue(async () =>
            {
                if (!ticket.IsCurrent) return;
                acquired = await _services.PairProvider.GetPairAsync(pairId, apiLanguage, ticket.Token)
                    .ConfigureAwait(true);
            }).ConfigureAwait(true);
            if (_disposed || !ticket.IsCurrent) return;

            var entry = acquired?.Entry;
            if (entry is null)
            {
                // Nothing could be saved: nothing changed, and a toast is
                // notice enough.
                ShowToast(ToastKind.ApplyFailed, undo: null);
                return;
            }
            SchemeChanged?.Invoke(this, EventArgs.Empty);

            if (!RoleSelection.TrySelect(entry, mode, S, out var roles, out var explanation))
            {
                ShowToast(ToastKind.ApplyFailed, undo: null);
                return;
            }

            var scale = ArtScaleChoice.ValidOrDefault(_host.ArtScale);
            var outcome = new ApplyOutcome();
            // The snapshot and the apply run in one work item, so no other queued change can land
            // between reading the before state and changing it.
            await _queue.Enqueue(async () =>
            {
                // Re-checked because a newer link may have taken over while this item waited
                // behind the fetch.
                if (!ticket.IsCurrent) return;
                Snapshot before;
                try
                {
                    before = await Task.Run(() => Snapshot.Read(_services)).ConfigureAwait(true);
                    outcome.Result = await RunSchemeAsync(service =>
                        service.Apply(new ApplyRequest(entry!, roles!, scale))).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    outcome.Error = ex;
                    return;
                }

                // The undo is derived from the before state: which scheme was active, which pairs
                // were already in the library and the scale each role had.
                if (outcome.Result.Succeeded)
                {
                    outcome.Undo = new UndoAction(
                        UndoPlan.ForApply(before.Status, roles!, before.LibraryIds), before.Scales, scale);
                }
                else if (outcome.Result.Status == ApplyStatus.RegistryError)
                {
                    // An apply that failed while writing the registry is undone from the same snapshot;
                    // RolledBack records whether that worked.
                    var rollback = new UndoAction(
                        UndoPlan.ForApply(before.Status, roles!, before.LibraryIds), before.Scales, scale);
                    outcome.RolledBack = await RunUndoAsync(rollback).ConfigureAwait(true);
                }
            }).ConfigureAwait(true);
            // Raised even when the apply failed, since a registry failure may still have touched
            // the scheme.
            if (_disposed || !ticket.IsCurrent) return;
            SchemeChanged?.Invoke(this, EventArgs.Empty);

            // Success needs a succeeded result and no exception; an Error leaves Result null.
            var succeeded = outcome.Result?.Succeeded == true && outcome.Error is null;
            if (succeeded)
            {
                // An empty plan has nothing to undo.
                var undo = outcome.Undo!;
                ShowToast(ToastKind.Applied,
                    undo: undo.Plan.IsEmpty ? null : (Func<Task>)(async () =>
                    {
                        if (!await RunUndoAsync(undo).ConfigureAwait(true))
                            throw new InvalidOperationException("Undo of apply failed.");
                    }),
                    expired: null);
            }
            else
            {
                ShowToast(ToastKind.ApplyFailed, undo: null);
            }
        }
        catch (OperationCanceledException) when (!ticket.IsCurrent)
        {
            // A newer link took over while the apply waited for the file
            // queue; it owns the toast and the cards now.
        }
        catch (Exception)
        {
            // Failures after a newer link or disposal stay silent; the newer link owns the toast.
            if (!_disposed && ticket.IsCurrent) ShowToast(ToastKind.ApplyFailed, undo: null);
        }
        finally
        {
            _working--;
            RaiseStateChanged();
        }
    }

    /// The card Scale control: persist the choice and rebuild the try
    /// cursors off the UI thread without blocking the control.
    private void OnScaleChanged(CardRequest request, int sequence, double scale)
    {
        // The chosen scale is stored with the host at once, so the next apply uses it even if the
        // card closes.
        _host.SetArtScale(scale);
        var preview = request.Preview;
        if (preview is null) return;
        // Try cursors are rebuilt on the thread pool and the continuation runs on the captured UI
        // synchronization context, so the page is only touched on the UI thread.
        _ = Task.Run(() => preview.BuildTryCursors(_services.CurBuilder, scale)).ContinueWith(result =>
        {
            // Faulted or cancelled builds are ignored, and so is a result for a card whose
            // sequence has moved on.
            if (result.Status != TaskStatus.RanToCompletion || sequence != _flow.Sequence)
                return;
            // A result is kept only if the page still shows a pair at this scale; moving from 0.5
            // to 0.75 quickly drops the late 0.5 build, because the page now reads 0.75. The 1e-9
            // tolerance compares doubles safely.
            if (_card?.Page is ConfirmApplyViewModel page && !page.IsTrail && Math.Abs(page.ArtScale - scale) < 1e-9)
                page.SetTryCursors(result.Result.Arrow, result.Result.Hand);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task ApplyPairAsync(CardRequest request, int sequence)
    {
        if (_screenshot || _disposed) return;
        // Apply needs the pair page and the entry and roles stored by LoadPairAsync; without them
        // the click does nothing.
        if (_card?.Page is not ConfirmApplyViewModel page || request.Entry is null || request.Roles is null) return;
        // BeginApply refuses a stale sequence or a stage that is not ready to apply, which also
        // blocks a second click while an apply runs.
        if (!_flow.BeginApply(sequence)) return;

        // The busy flags and Applying stage show progress; the flow being busy also makes
        // ClosingRequested veto the close chrome.
        page.IsApplying = true;
        _card.IsBusy = true;
        _card.SetStage(CardStage.Applying);

        // The page's scale is used, so a change made on the card counts even if the host value
        // differs.
        var scale = page.ArtScale;
        var entry = request.Entry;
        var roles = request.Roles;

        var outcome = new ApplyOutcome();
        await _queue.Enqueue(async () =>
        {
            Snapshot before;
            try
            {
                // The snapshot is read on a worker thread because it queries the scheme, lists the
                // library and reads the journal.
                before = await Task.Run(() => Snapshot.Read(_services)).ConfigureAwait(true);
                outcome.Result = await RunSchemeAsync(service =>
                    service.Apply(new ApplyRequest(entry, roles, scale))).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                outcome.Error = ex;
                return;
            }

            if (outcome.Result.Succeeded)
            {
                outcome.Undo = new UndoAction(UndoPlan.ForApply(before.Status, roles, before.LibraryIds),
                    before.Scales, scale);
            }
            else if (outcome.Result.Status == ApplyStatus.RegistryError)
            {
                // An apply that failed while writing the registry is undone from the same snapshot;
                // RolledBack records whether that worked.
                var rollback = new UndoAction(UndoPlan.ForApply(before.Status, roles, before.LibraryIds),
                    before.Scales, scale);
                // A rollback that throws is recorded as not rolled back so the failure page asks
                // the user to check the state.
                try
                {
                    outcome.RolledBack = await RunUndoAsync(rollback).ConfigureAwait(true);
                }
                catch (Exception)
                {
                    outcome.RolledBack = false;
                }
            }
        }).ConfigureAwait(true);
        // Raised whatever the result, since a failed apply may still have changed the scheme or
        // the library.
        SchemeChanged?.Invoke(this, EventArgs.Empty);

        var succeeded = outcome.Result?.Succeeded == true && outcome.Error is null;
        // FinishApply moves the flow to its next stage and may hand back a request that arrived
        // while the apply ran; that request is started in place of showing this outcome.
        var deferred = _flow.FinishApply(sequence, succeeded);
        if (_card is not null) _card.IsBusy = false;
        page.IsApplying = false;

        if (deferred is not null)
        {
            Start(deferred, _flow.Stage);
            return;
        }

        // Without a card there is no page to show the outcome in.
        if (_card is null) return;
        if (succeeded)
        {
            var undo = outcome.Undo!;
            // Undo is offered only when the plan has steps; the callback keeps the same request
            // and sequence so the flow can check it.
            ShowDone(request, sequence, canUndo: !undo.Plan.IsEmpty, () => UndoPairAsync(request, sequence, undo));
        }
        else
        {
            ShowApplyFailure(request, sequence, outcome);
        }
    }

    private void ShowApplyFailure(CardRequest request, int sequence, ApplyOutcome outcome)
    {
        var s = S;
        string body;
        var changed = false;

        // After an exception it is unknown how far the apply got, so the page treats it as a
        // change.
        if (outcome.Error is not null)
        {
            body = s.UnexpectedErrorBody +
                   Technical(OutcomePresenter.ForException(outcome.Error, s).TechnicalDetails);
            changed = true;
        }
        else
        {
            var result = outcome.Result!;
            var content = OutcomePresenter.ForApply(result, s);
            // A failure the presenter has no text for falls back to the generic body.
            body = content is null ? s.UnexpectedErrorBody : content.Body + Technical(content.TechnicalDetails);
            // Only a registry failure means a change was made; other failures left the cursors
            // as they were.
            changed = result.Status == ApplyStatus.RegistryError;
            // A registry failure gets a lead line: RestoreDoneBody when the rollback worked,
            // otherwise KidsErrorCheckState. For example, RegistryError with RolledBack true gives
            // RestoreDoneBody, a blank line, the presenter body and any details, with no
            // nothing-changed line.
            if (result.Status == ApplyStatus.RegistryError)
                body = (outcome.RolledBack ? s.RestoreDoneBody : s.KidsErrorCheckState) + "\n\n" + body;
        }

        // When nothing changed, the card says so first.
        if (!changed)
            body = s.KidsErrorNothingChanged + "\n\n" + body;

        // Every apply failure uses the after-change layout, with Retry going back through Retry
        // and Restore closing the card before running the menu's restore.
        var page = new ProblemCardViewModel(s, ProblemKind.ErrorAfterChange, body,
            reload: () => Retry(request, sequence),
            restore: () => { RequestCloseAfterChange(); _ = RestoreCoreAsync(fromLink: false); },
            close: RequestClose);
        _card?.Show(CardStage.Error, page);
    }

    // ---------------------------------------------------------- done/undo ---

    private void ShowDone(CardRequest request, int sequence, bool canUndo, Action? undo)
    {
        // The same Done page serves pairs and trails; isTrail changes its wording and canUndo
        // decides whether its undo button does anything.
        var page = new DoneCardViewModel(S, canUndo,
            isTrail: request.Kind == CardRequestKind.Trail, undo, close: RequestClose);
        _card?.Show(CardStage.Done, page);
    }

    private async Task UndoPairAsync(CardRequest request, int sequence, UndoAction undo)
    {
        // BeginUndo refuses stale sequences and a card not in Done, so a double click runs one
        // undo.
        if (!_flow.BeginUndo(sequence)) return;
        if (_card is null) return;
        _card.IsBusy = true;
        _card.SetStage(CardStage.Undoing);

        var ok = false;
        await _queue.Enqueue(async () =>
        {
            try
            {
                // A thrown undo counts the same as one that reported failure.
                ok = await RunUndoAsync(undo).ConfigureAwait(true);
            }
            catch (Exception)
            {
                ok = false;
            }
        }).ConfigureAwait(true);
        // Raised after any undo attempt, since part of the plan may have applied before a failure.
        SchemeChanged?.Invoke(this, EventArgs.Empty);

        // Redo re-applies the same pair at the scale the apply used, which the undo action kept as
        // CurrentScale.
        AfterUndo(request, sequence, ok, ToastKind.Restored, redo: () => RedoPairAsync(request, undo.CurrentScale));
    }

    /// Re-apply the same pair at the given scale; a failure throws.
    private async Task RedoPairAsync(CardRequest request, double scale)
    {
        // Without the stored entry and roles there is nothing to redo, and the call returns
        // without a change.
        if (request.Entry is null || request.Roles is null) return;
        var redone = await RunSchemeAsync(service =>
            service.Apply(new ApplyRequest(request.Entry, request.Roles, scale))).ConfigureAwait(true);
        // Throwing makes RunToastUndoAsync show the check-state card with the result's message.
        if (!redone.Succeeded)
            throw new InvalidOperationException(redone.Message);
    }

    /// Shared tail of the pair and trail undo in the card: a toast that can
    /// redo on success, a problem card otherwise.
    private void AfterUndo(CardRequest? request, int sequence, bool ok, ToastKind toast, Func<Task>? redo)
    {
        // FinishUndo moves the flow on and may hand back a request queued while the undo ran.
        var deferred = _flow.FinishUndo(sequence, ok);
        if (_card is not null) _card.IsBusy = false;

        if (deferred is not null)
        {
            Start(deferred, _flow.Stage);
            // The new request takes the card, but a successful undo still gets its toast so redo
            // stays available.
            if (ok) ShowToast(toast, redo);
            return;
        }

        if (ok)
        {
            // On success the toast carries redo and the card closes, so the result and the chance
            // to reverse it live in the toast alone.
            ShowToast(toast, redo);
            CloseWindow();
            return;
        }

        var s = S;
        // A failed undo leaves an unknown state: Reload here only closes the card, and Restore
        // closes it and runs the menu's restore.
        var page = new ProblemCardViewModel(s, ProblemKind.ErrorAfterChange, s.KidsErrorCheckState,
            reload: () => RequestCloseAfterChange(), restore: () => { RequestCloseAfterChange(); _ = RestoreCoreAsync(fromLink: false); }, close: RequestClose);
        _card?.Show(CardStage.Error, page);
    }

    private void RequestCloseAfterChange()
    {
        // Like RequestClose but never records a link decline, since these buttons follow a change
        // the user already made.
        if (!_flow.CanDismiss) return;
        _flow.Dismiss();
        CloseWindow();
    }

    // ---------------------------------------------------------- failures ---

    private void Retry(CardRequest request, int sequence)
    {
        // The flow rejects a retry for a stale sequence; the reload keeps the same sequence, so
        // the loaders' sequence checks still pass.
        if (!_flow.Retry(sequence)) return;
        // A new ticket makes the previous load, if still running, drop its result.
        var ticket = _downloads.Supersede();
        _card?.Show(CardStage.Loading, ConfirmApplyViewModel.Loading(S,
            request.Kind == CardRequestKind.Trail, RequestClose));
        if (request.Kind == CardRequestKind.Trail) _ = LoadTrailAsync(request, sequence, ticket);
        else _ = LoadPairAsync(request, sequence, ticket);
    }

    private void ShowFetchProblem(ProblemKind kind, string details, CardRequest request, int sequence)
    {
        var stage = kind == ProblemKind.Offline ? CardStage.Offline : CardStage.Error;
        // The flow must accept the problem stage for this sequence, otherwise the card has moved
        // on and the page is not shown.
        if (!_flow.Show(sequence, stage)) return;

        // Offline offers the Library; other problems retry.
        Action? action = kind == ProblemKind.Offline
            ? () => { RequestClose(); _host.ShowHome(); }
            : () => Retry(request, sequence);

        // Fetch problems offer no restore, because nothing has changed yet.
        var page = new ProblemCardViewModel(S, kind, details, action, restore: null, close: RequestClose);
        _card?.Show(stage, page);
    }

    /// The version note's single button: open the download page in the browser.
    private void ShowProblem(ProblemKind kind, string details, int sequence)
    {
        // The one button closes the card and opens the download page; kind only sets the layout,
        // since the stage is always NewerVersion.
        Action action = () => { RequestClose(); _host.OpenUrl(SiteLinks.DownloadPage); };
        var page = new ProblemCardViewModel(S, kind, details, action, restore: null, close: RequestClose);
        _card?.Show(CardStage.NewerVersion, page);
    }

    // ------------------------------------------------------------ trails ---

    private async Task LoadTrailAsync(CardRequest request, int sequence, LinkTicket ticket)
    {
        var s = S;
        TrailFetch? fetch = null;
        Exception? failure = null;

        try
        {
            // Unlike the pair fetch this call is not queued; it reads the preset only and changes
            // nothing.
            fetch = await _trails.GetPresetAsync(
                    request.Id.ToString(CultureInfo.InvariantCulture), s.Language, ticket.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (!ticket.IsCurrent)
        {
            return;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (!ticket.IsCurrent || sequence != _flow.Sequence) return;

        if (fetch is null || !fetch.IsOk)
        {
            var offline = fetch?.IsOffline == true;
            // The body is chosen in order: an exception, then no result, then an unknown preset,
            // then a status text from the presenter. An offline fetch still shows
            // KidsOfflineDetails in place of any of them.
            var body = failure is not null
                ? s.KidsErrorNothingChanged + "\n\n" + failure.GetType().Name + ": " + failure.Message
                : fetch is null ? s.KidsErrorNothingChanged
                : fetch.IsUnknown ? s.KidsTrailNotAvailable + Technical(fetch.Message)
                : OutcomePresenter.FetchFailureText(fetch.Status, null, s) + Technical(fetch.Message);
            ShowFetchProblem(offline ? ProblemKind.Offline : ProblemKind.Error,
                offline ? s.KidsOfflineDetails : body, request, sequence);
            return;
        }

        var manifest = fetch.Manifest!;
        var state = _trails.GetState();
        string? blocked = null;
        // Block reasons are tested in order and the first wins: policy or availability, then
        // Windows client-area animation being off, then a flashing preset.
        if (state.Availability == TrailAvailability.NotAllowed || !ReadPolicies().AreTrailsAllowed)
            blocked = s.KidsTrailBlocked;
        else if (!SystemParameters.ClientAreaAnimation)
            blocked = s.KidsTrailAnimationsOff;
        else if (manifest.Flashing)
            blocked = s.KidsTrailFlashing;

        // A blocked trail still opens a card that explains why, but in the TrailBlocked stage
        // rather than TrailConfirm.
        if (!_flow.Show(sequence, blocked is null ? CardStage.TrailConfirm : CardStage.TrailBlocked)) return;

        var presetId = manifest.Id.ToString(CultureInfo.InvariantCulture);
        // The English name is used only in English and only when present; any other case shows the
        // preset's default name.
        var name = (s.Language == UiLanguage.English && !string.IsNullOrWhiteSpace(manifest.NameEn))
            ? manifest.NameEn
            : manifest.Name;
        // Keep the manifest so the apply turns on exactly this preset.
        request.LoadedTrail(manifest);
        var page = ConfirmApplyViewModel.ForTrail(s, presetId, name, blocked,
            fromLink: request.FromLink, apply: () => ApplyTrailAsync(request, sequence, presetId),
            cancel: RequestClose, preset: manifest.ToPreset());
        _card?.Show(blocked is null ? CardStage.TrailConfirm : CardStage.TrailBlocked, page);
    }

    private async Task ApplyTrailAsync(CardRequest request, int sequence, string presetId)
    {
        if (_screenshot || _disposed) return;
        if (_card?.Page is not ConfirmApplyViewModel page) return;
        if (!_flow.BeginApply(sequence)) return;

        page.IsApplying = true;
        _card!.IsBusy = true;
        _card.SetStage(CardStage.Applying);

        // The trail state before the change is read here, outside the queue, and is what the undo
        // returns to.
        var before = _trails.GetState();
        Exception? failure = null;
        await _queue.Enqueue(async () =>
        {
            try
            {
                // The loaded manifest is preferred so the exact preset shown on the card is turned
                // on; the id is the fallback.
                if (request.Manifest is not null) await _trails.TurnOnAsync(request.Manifest).ConfigureAwait(true);
                else await _trails.TurnOnAsync(presetId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }).ConfigureAwait(true);

        // FinishApply may hand back a request that arrived while the apply ran; that request is
        // started in place of this outcome.
        var deferred = _flow.FinishApply(sequence, failure is null);
        if (_card is not null) _card.IsBusy = false;
        page.IsApplying = false;

        if (deferred is not null)
        {
            Start(deferred, _flow.Stage);
            return;
        }
        if (failure is not null)
        {
            // A failed trail start is shown as nothing changed, with Retry loading the preset
            // again.
            _card?.Show(CardStage.Error, new ProblemCardViewModel(S, ProblemKind.Error,
                S.KidsErrorNothingChanged + "\n\n" + failure.GetType().Name + ": " + failure.Message,
                () => Retry(request, sequence), null, RequestClose));
            return;
        }

        // Trails always offer undo, since the before state can always be restored by turning the
        // old preset back on or turning trails off.
        ShowDone(request, sequence, canUndo: true, () => UndoTrailAsync(request, sequence, before, presetId));
    }

    private async Task UndoTrailAsync(CardRequest request, int sequence, TrailUiState before, string presetId)
    {
        // BeginUndo refuses stale sequences, and without a card there is nowhere to show progress.
        if (!_flow.BeginUndo(sequence) || _card is null) return;
        _card.IsBusy = true;
        _card.SetStage(CardStage.Undoing);

        // Starts true and only an exception from the revert marks the undo as failed.
        var ok = true;
        await _queue.Enqueue(async () =>
        {
            try
            {
                await RevertTrailAsync(before).ConfigureAwait(true);
            }
            catch (Exception)
            {
                ok = false;
            }
        }).ConfigureAwait(true);

        // The toast kind depends on what the trail was before, and redo turns this preset back on
        // by id.
        AfterUndo(request, sequence, ok, TrailUndo.ToastAfterUndo(before), redo: () => _trails.TurnOnAsync(presetId));
    }

    /// Revert a turned-on trail: an off state goes back off; a running one
    /// restarts its remembered preset.
    private Task RevertTrailAsync(TrailUiState before)
    {
        // When the earlier state was running a preset that can be restarted, that preset is turned
        // back on; otherwise trails are turned off.
        return TrailUndo.RestartsPreviousPreset(before)
            ? _trails.TurnOnAsync(before.PresetId!)
            : _trails.TurnOffAsync();
    }

    // -------------------------------------------- restore and trail off ---

    private async Task RestoreCoreAsync(bool fromLink)
    {
        if (_screenshot || _disposed) return;
        // The work count is raised before waiting in the queue so the tray shows work in progress
        // while the restore waits its turn.
        _working++;
        try
        {
            var outcome = new RestoreOutcome();
            await _queue.Enqueue(async () =>
            {
                try
                {
                    // Trail state and snapshot are read inside the queue item so they describe the
                    // system just before the restore runs.
                    outcome.Trail = _trails.GetState();
                    var before = await Task.Run(() => Snapshot.Read(_services)).ConfigureAwait(true);
                    outcome.Before = before;
                    // Previous cursors are restored only when the scheme status says a restore is
                    // possible; otherwise Result stays null.
                    outcome.HadCursors = before.Status.CanRestorePrevious;
                    if (outcome.HadCursors)
                        outcome.Result = await RunSchemeAsync(service => service.RestorePrevious()).ConfigureAwait(true);
                    // Trails are turned off after the cursors in the same item, so one restore
                    // resets both.
                    if (outcome.Trail.IsOn)
                        await _trails.TurnOffAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // An exception from any step is kept, and the steps after it do not run.
                    outcome.Error = ex;
                }
            }).ConfigureAwait(true);
            // Raised only when a cursor restore was attempted, since only that changes the scheme.
            if (outcome.HadCursors) SchemeChanged?.Invoke(this, EventArgs.Empty);

            // A failure is either an exception or a restore result that did not succeed; both open
            // the restore failure card.
            if (outcome.Error is not null ||
                (outcome.Result is not null && !outcome.Result.Succeeded))
            {
                ShowRestoreFailure(outcome, fromLink);
                return;
            }

            var trailWasOn = outcome.Trail is not null && outcome.Trail.IsOn;
            // With no cursors to restore and no trail on there is nothing to undo; the menu gets a
            // Restored toast, while a link stays silent.
            if (!outcome.HadCursors && !trailWasOn)
            {
                if (!fromLink) ShowToast(ToastKind.Restored, undo: null);
                return;
            }

            // Undo of a restore: bring back what was there before this attempt.
            var snapshot = outcome.Before!;
            // The undo plan comes from the snapshot taken before the restore, with the host's
            // current scale as the fallback for roles without a remembered one.
            var undo = new UndoAction(UndoPlan.ForRestore(snapshot.Status, snapshot.LibraryIds),
                snapshot.Scales, _host.ArtScale);
            var trailBefore = outcome.Trail!;
            // Undo is offered when the cursor plan has steps or a trail was on; a restore that
            // only turned a trail off can still be undone.
            var restoreUndoable = !undo.Plan.IsEmpty || trailWasOn;
            ShowToast(ToastKind.Restored, restoreUndoable ? (Func<Task>)(async () =>
            {
                // Cursors are undone first; if that fails the throw skips the trail revert, and
                // RunToastUndoAsync reports the failure in a card.
                var failed = !undo.Plan.IsEmpty && await RunUndoAsync(undo).ConfigureAwait(true) == false;
                if (failed) throw new InvalidOperationException("Undo of restore failed.");
                if (trailWasOn) await RevertTrailAsync(trailBefore).ConfigureAwait(true);
            }) : null);
        }
        finally
        {
            _working--;
            RaiseStateChanged();
        }
    }

    private void ShowRestoreFailure(RestoreOutcome outcome, bool fromLink)
    {
        var s = S;
        // An exception uses the generic restore-failed text; a failed result uses the presenter's
        // text plus the result's message.
        var body = outcome.Error is not null
            ? s.RestoreFailedBody + Technical(OutcomePresenter.ForException(outcome.Error, s).TechnicalDetails)
            : OutcomePresenter.ForRestorePrevious(outcome.Result!, s).Body +
              Technical(outcome.Result!.Message);

        var request = CardRequest.Restore(fromLink);
        // When the flow defers this request because the card is busy, no failure page is shown
        // now.
        if (_flow.Open(request, CardStage.Loading) == CardOpenResult.Deferred) return;
        var sequence = _flow.Sequence;
        // Superseding stops any load still running for the card being replaced.
        _downloads.Supersede();
        EnsureWindow(request);
        // The failure card skips Loading: the flow is moved straight to Error for this sequence.
        _flow.Show(sequence, CardStage.Error);
        // Reload closes the card and runs the restore again from the menu path, so a later success
        // shows a toast.
        _card?.Show(CardStage.Error, new ProblemCardViewModel(s, ProblemKind.Error, body,
            reload: () => { RequestClose(); _ = RestoreCoreAsync(fromLink: false); }, restore: null, close: RequestClose));
        if (fromLink) ActivateCard();
    }

    private async Task TurnTrailOffCoreAsync(bool fromLink)
    {
        if (_screenshot || _disposed) return;
        // The state is read before queueing; it decides whether there is anything to turn off and
        // which preset the toast can restart.
        var before = _trails.GetState();
        // No toast and no work unless a trail is on, with a preset to turn back on.
        if (!TrailUndo.RestartsPreviousPreset(before))
            return;
        _working++;
        try
        {
            Exception? failure = null;
            await _queue.Enqueue(async () =>
            {
                try
                {
                    await _trails.TurnOffAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }).ConfigureAwait(true);
            // A failed turn-off ends silently with no toast.
            if (failure is not null) return;

            // RestartsPreviousPreset passed, so the state names the preset the toast can turn
            // back on.
            var presetId = before.PresetId!;
            // The toast's undo turns the same preset back on by its id.
            ShowToast(ToastKind.TrailOff, () => _trails.TurnOnAsync(presetId));
        }
        finally
        {
            _working--;
            RaiseStateChanged();
        }
    }

    // ------------------------------------------------------------ toasts ---

    /// One toast at a time; a second message replaces the first, and the
    /// replaced one runs its expiry action. A disposed session only runs
    /// the expiry action.
    public void ShowToast(ToastKind kind, Func<Task>? undo, Action? expired = null)
    {
        // After disposal the expiry action still runs, so callers learn that the toast is gone.
        if (_disposed)
        {
            expired?.Invoke();
            return;
        }

        var payload = new ToastPayload(undo, expired);
        // The queue returns the toast now shown and any toast it replaced; the replaced one's
        // expiry runs here because it will never reach its own dwell.
        var change = _toasts.Show(kind, payload, Now);
        if (change.Replaced is not null)
            change.Replaced.Payload.Expire();

        // The undo button is shown only when an undo was given, and it is bound to this toast's id
        // so a click on an old toast is refused.
        var model = new ToastViewModel(S, change.Shown.Id, kind,
            undo is not null,
            () => OnToastUndo(change.Shown.Id));
        // The toast window is created on first use and reused; its Closed handler clears the field
        // so the next toast builds a new one.
        if (_toastWindow is null)
        {
            _toastWindow = new ToastWindow();
            // The window reports pause reasons such as hover or focus; the queue uses them with
            // the time to hold back expiry.
            _toastWindow.PauseChanged += (_, e) => _toasts.SetPaused(e.Reason, e.Paused, Now);
            _toastWindow.DismissRequested += (_, id) => DismissToast(id);
            _toastWindow.Closed += (_, _) =>
            {
                _toastWindow = null;
                RaiseStateChanged();
            };
        }

        _toastWindow.ShowToast(model);
        // Starting an already running DispatcherTimer leaves it running, so each toast needs only
        // this call.
        _toastTimer.Start();
        RaiseStateChanged();
    }

    private void OnToastUndo(int id)
    {
        // TryUndo fails for an id that is no longer current or already used, so one toast undoes
        // at most once.
        if (!_toasts.TryUndo(id, out var payload) || payload.Undo is null) return;
        _toastWindow?.HideToast(id);
        var undo = payload.Undo;
        // Raised here and lowered in RunToastUndoAsync's finally, so the count covers the whole
        // undo.
        _working++;
        _ = RunToastUndoAsync(undo);
    }

    private async Task RunToastUndoAsync(Func<Task> undo)
    {
        Exception? failure = null;
        try
        {
            await _queue.Enqueue(async () =>
            {
                try
                {
                    // Screenshot runs never change settings, so the undo body is skipped and
                    // counts as success.
                    if (_screenshot) return;
                    await undo().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }).ConfigureAwait(true);
            // Raised whether the undo worked or not, since a partial undo may still have changed
            // the scheme.
            SchemeChanged?.Invoke(this, EventArgs.Empty);

            if (failure is not null)
            {
                // A failed undo never hides that a change is still on: say so
                // in a card, with the same Restore the menu has.
                var request = CardRequest.Restore(fromLink: false);
                // A failed undo opens the card in Error with the check-state text; if the flow
                // defers it because a card is busy, no page is shown.
                if (_flow.Open(request, CardStage.Loading) != CardOpenResult.Deferred)
                {
                    var sequence = _flow.Sequence;
                    // Superseding stops any load still running for the card being replaced.
                    _downloads.Supersede();
                    EnsureWindow(request);
                    _flow.Show(sequence, CardStage.Error);
                    var s = S;
                    _card?.Show(CardStage.Error, new ProblemCardViewModel(s, ProblemKind.ErrorAfterChange,
                        s.KidsErrorCheckState + "\n\n" + failure.GetType().Name + ": " + failure.Message,
                        reload: RequestCloseAfterChange,
                        restore: () => { RequestCloseAfterChange(); _ = RestoreCoreAsync(fromLink: false); },
                        close: RequestClose));
                }
            }
        }
        finally
        {
            _working--;
            RaiseStateChanged();
        }
    }

    private void DismissToast(int id)
    {
        var current = _toasts.Current;
        // Only the current toast can be dismissed; a stale id from a hidden toast is ignored.
        if (current is null || current.Id != id || !_toasts.Dismiss(id)) return;
        current.Payload.Expire();
        _toastWindow?.HideToast(id);
    }

    private void OnToastTick()
    {
        // Tick returns the toast whose dwell ran out, if any, taking pauses into account.
        var expired = _toasts.Tick(Now);
        if (expired is not null)
        {
            expired.Payload.Expire();
            _toastWindow?.HideToast(expired.Id);
        }

        // Stop the tick once no toast remains.
        if (_toasts.Current is null) _toastTimer.Stop();
    }

    // ------------------------------------------------------- screenshots ---

    /// Development screenshot only: open one card preview with fabricated
    /// content so a capture works without internet. This method throws
    /// outside screenshot mode.
    public void ShowPreview(CardPreviewKind kind, LibraryEntry? entry)
    {
        if (!_screenshot)
            throw new InvalidOperationException("Card previews exist for development screenshots only.");

        var s = S;
        // Pair and arming previews with an entry go through the normal Open path, so Loading then
        // Confirm render as in real use.
        if ((kind == CardPreviewKind.Pair || kind == CardPreviewKind.Arming) && entry is not null)
        {
            Open(CardRequest.Pair(entry.Id, ApplyMode.Both, fromLink: true, entry: entry));
            return;
        }

        // Without an entry the request uses pair id 1; other kinds switch to a newer-version or
        // trail request below.
        var request = CardRequest.Pair(entry?.Id ?? 1, ApplyMode.Both, fromLink: true, entry: entry);
        if (kind == CardPreviewKind.NewerVersion) request = CardRequest.NewerVersion(fromLink: true);
        if (kind == CardPreviewKind.Trail || kind == CardPreviewKind.TrailBlocked)
            request = CardRequest.Trail(7, fromLink: true);

        // The result of Open is not checked; previews assume no card is busy.
        _flow.Open(request, kind == CardPreviewKind.NewerVersion ? CardStage.NewerVersion : CardStage.Loading);
        var sequence = _flow.Sequence;
        EnsureWindow(request);

        switch (kind)
        {
            case CardPreviewKind.Loading:
                _card!.Show(CardStage.Loading, ConfirmApplyViewModel.Loading(s, isTrail: false, RequestClose));
                return;
            case CardPreviewKind.Done:
                // The flow is walked through Confirm, apply and a successful finish so it ends in
                // Done, the same stage a real apply reaches.
                _flow.Show(sequence, CardStage.Confirm);
                _flow.BeginApply(sequence);
                _flow.FinishApply(sequence, true);
                ShowDone(request, sequence, canUndo: true, RequestClose);
                return;
            case CardPreviewKind.NewerVersion:
                ShowProblem(ProblemKind.NewerVersion,
                    s.Format(s.KidsUpdateDetailsFormat, AppInfoVersion()), sequence);
                return;
            case CardPreviewKind.Offline:
                ShowFetchProblem(ProblemKind.Offline, s.KidsOfflineDetails, request, sequence);
                return;
            case CardPreviewKind.Error:
                ShowFetchProblem(ProblemKind.Error,
                    s.KidsErrorNothingChanged + "\n\n" + s.FetchUnavailable + "\n\nHTTP 503 (sample)",
                    request, sequence);
                return;
            case CardPreviewKind.ErrorAfterChange:
                // A failed finish puts the flow in the same stage as a real failed apply before
                // the after-change page is shown.
                _flow.Show(sequence, CardStage.Confirm);
                _flow.BeginApply(sequence);
                _flow.FinishApply(sequence, false);
                _card!.Show(CardStage.Error, new ProblemCardViewModel(s, ProblemKind.ErrorAfterChange,
                    s.KidsErrorCheckState, reload: RequestClose, restore: RequestClose, close: RequestClose));
                return;
            case CardPreviewKind.Trail:
            case CardPreviewKind.TrailBlocked:
                var blocked = kind == CardPreviewKind.TrailBlocked ? s.KidsTrailBlocked : null;
                _flow.Show(sequence, kind == CardPreviewKind.Trail ? CardStage.TrailConfirm : CardStage.TrailBlocked);
                var name = UiTranslationCatalog.Preset(s.Language, "2", "Sparkle Stars", "Чарівний зоряний пил");
                // The preset is looked up by key first and by number as a fallback; when neither
                // is found the page gets no preset.
                var preset = BuiltInTrailPresets.Find("sparkle-stars") ?? BuiltInTrailPresets.Find(2);
                _card!.Show(_flow.Stage, ConfirmApplyViewModel.ForTrail(s, "7", name, blocked,
                    fromLink: true, apply: RequestClose, cancel: RequestClose, preset: preset?.ToPreset(UiLanguages.ApiLanguage(s.Language))));
                return;
        }
    }

    // ----------------------------------------------------------- helpers ---

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    private ManagedPolicies ReadPolicies()
    {
        // Any failure reading the policy keys is treated as no policy configured.
        try { return ManagedPolicies.FromRegistry(_services.MachineRegistry); }
        catch (Exception) { return ManagedPolicies.NotConfigured; }
    }

    private Task<T> RunSchemeAsync<T>(Func<CursorSchemeService, T> action)
    {
        // This guard backs up the early returns on the change paths: in screenshot mode no scheme
        // call can run.
        if (_screenshot) throw new InvalidOperationException("A screenshot run never changes Windows settings.");
        var service = _services.SchemeService;
        // Scheme calls are synchronous, so they run on the thread pool to keep the UI thread free.
        return Task.Run(() => action(service));
    }

    private async Task<bool> RunUndoAsync(UndoAction undo)
    {
        var plan = undo.Plan;
        var ok = true;

        // Restoring the previous scheme comes first, then each listed pair is applied again in
        // order; every step runs even after a failure.
        if (plan.RestorePrevious)
        {
            var result = await RunSchemeAsync(service => service.RestorePrevious()).ConfigureAwait(true);
            ok &= result.Succeeded;
        }

        // For example, a plan with a successful restore and two reapply steps, one of whose pairs
        // is no longer in the library, runs both steps that can run and returns false.
        foreach (var step in plan.Reapply)
        {
            var library = _services.Library;
            // The library lookup runs on a worker thread; a pair not found marks the undo failed
            // and moves on.
            var entry = await Task.Run(() =>
                library.TryGet(step.PairId, out var found) ? found : null).ConfigureAwait(true);
            if (entry is null) { ok = false; continue; }

            // Each step uses the scale its roles were applied at before, or the fallback kept in
            // the undo action.
            var scale = undo.ScaleFor(step.Roles);
            var result = await RunSchemeAsync(service =>
                service.Apply(new ApplyRequest(entry, step.Roles, scale))).ConfigureAwait(true);
            ok &= result.Succeeded;
        }

        return ok;
    }

    private static string AppInfoVersion() => AppInfo.VersionText;

    /// <summary>
    /// Null or blank details add nothing; other text is cleaned, capped at the presenter's maximum
    /// length and set off by a blank line.
    /// </summary>
    private static string Technical(string? message) =>
        string.IsNullOrWhiteSpace(message) ? "" : "\n\n" + DisplayText.CleanMultiline(message, OutcomePresenter.MaxDetailsLength);

    /// <summary>
    /// Linear scan, enough for the few roles a pair has.
    /// </summary>
    private static bool Contains(IReadOnlyList<CursorRole> roles, CursorRole role)
    {
        foreach (var item in roles)
            if (item == role) return true;
        return false;
    }

    // ---------------------------------------------------------- payloads ---

    /// What a card request is for: a pair card, a trail card, the
    /// newer-version note, or a restore failure.
    private enum CardRequestKind
    {
        Pair,
        Trail,
        NewerVersion,
        Restore,
    }

    /// Everything one open card carries: filled in as its fetch completes so a
    /// retry or a failed change can land on the right page.
    private sealed class CardRequest
    {
        /// <summary>
        /// Entry is set here when the caller already has one; otherwise Loaded sets it once the
        /// fetch succeeds.
        /// </summary>
        private CardRequest(CardRequestKind kind, long id, ApplyMode mode, bool fromLink, LibraryEntry? entry)
        {
            Kind = kind;
            Id = id;
            Mode = mode;
            FromLink = fromLink;
            Entry = entry;
        }

        public CardRequestKind Kind { get; }
        public long Id { get; }
        public ApplyMode Mode { get; }
        public bool FromLink { get; }
        public LibraryEntry? Entry { get; private set; }
        public IReadOnlyList<CursorRole>? Roles { get; private set; }
        public PairPreview? Preview { get; private set; }
        public TrailManifest? Manifest { get; private set; }

        public static CardRequest Pair(long id, ApplyMode mode, bool fromLink, LibraryEntry? entry)
        {
            return new CardRequest(CardRequestKind.Pair, id, mode, fromLink, entry);
        }

        public static CardRequest Trail(long id, bool fromLink)
        {
            // Trails carry ApplyMode.Both only to fill the field; trail paths never read Mode.
            return new CardRequest(CardRequestKind.Trail, id, ApplyMode.Both, fromLink, null);
        }

        public static CardRequest NewerVersion(bool fromLink)
        {
            return new CardRequest(CardRequestKind.NewerVersion, 0, ApplyMode.Both, fromLink, null);
        }

        public static CardRequest Restore(bool fromLink)
        {
            return new CardRequest(CardRequestKind.Restore, 0, ApplyMode.Both, fromLink, null);
        }

        /// <summary>
        /// Called only after the flow accepted the Confirm stage, so apply, redo and the scale
        /// control read values that match the page on screen.
        /// </summary>
        public void Loaded(LibraryEntry entry, IReadOnlyList<CursorRole> roles, PairPreview preview)
        {
            Entry = entry;
            Roles = roles;
            Preview = preview;
        }

        /// <summary>
        /// Kept so ApplyTrailAsync turns on this exact manifest rather than looking the id up
        /// again.
        /// </summary>
        public void LoadedTrail(TrailManifest manifest) => Manifest = manifest;
    }

    /// The card's artwork pair plus the try-cursor masters for one role pair.
    private sealed class PairPreview
    {
        /// <summary>
        /// Masters are the artwork after any saved edit, kept so try cursors can be rebuilt at a
        /// new scale without reloading.
        /// </summary>
        private readonly RgbaImage? _arrowMaster;
        private readonly RgbaImage? _handMaster;
        private readonly GridHotspot _arrowHotspot;
        private readonly GridHotspot _handHotspot;
        /// <summary>
        /// Only roles the apply mode covers get try cursors; the others stay null.
        /// </summary>
        private readonly bool _changesArrow;
        private readonly bool _changesHand;

        private PairPreview(CursorPreviewViewModel arrow, CursorPreviewViewModel hand,
            RgbaImage? arrowMaster, RgbaImage? handMaster,
            GridHotspot arrowHotspot, GridHotspot handHotspot,
            bool changesArrow, bool changesHand, int frame)
        {
            Arrow = arrow;
            Hand = hand;
            _arrowMaster = arrowMaster;
            _handMaster = handMaster;
            _arrowHotspot = arrowHotspot;
            _handHotspot = handHotspot;
            _changesArrow = changesArrow;
            _changesHand = changesHand;
            Frame = frame;
        }

        public CursorPreviewViewModel? Arrow { get; }
        public CursorPreviewViewModel? Hand { get; }
        public int Frame { get; }
        public byte[]? TryArrow { get; private set; }
        public byte[]? TryHand { get; private set; }

        /// Build the card's artwork and try cursors on a worker thread — the
        /// caller presents them on the UI thread.
        public static PairPreview Build(WindowsServices services, LibraryEntry entry,
            IReadOnlyList<CursorRole> roles, double scale, double dpi, UiStrings s)
        {
            // The frame size is probed once and shared by both previews and all try cursors, so
            // they match the size Windows draws now.
            var frame = ProbeFrame(services);
            var changesArrow = Contains(roles, CursorRole.Arrow);
            var changesHand = Contains(roles, CursorRole.Hand);

            var arrowMaster = PreviewImages.TryLoadMaster(services.Library, services.Png, entry, CursorRole.Arrow);
            var handMaster = PreviewImages.TryLoadMaster(services.Library, services.Png, entry, CursorRole.Hand);

            // The card shows the edited cursor the apply will build; the
            // library master stays unedited underneath.
            var arrowHotspot = entry.Cursors.TryGetValue(CursorRole.Arrow, out var arrowInfo)
                ? arrowInfo.Hotspot : new GridHotspot(0, 0, 1);
            var handHotspot = entry.Cursors.TryGetValue(CursorRole.Hand, out var handInfo)
                ? handInfo.Hotspot : new GridHotspot(0, 0, 1);
            var editStore = new CursorEditStore(services.Paths);
            var arrowEdit = arrowInfo is null ? null : editStore.Load(entry, CursorRole.Arrow);
            var handEdit = handInfo is null ? null : editStore.Load(entry, CursorRole.Hand);
            // A saved edit is rendered onto the master and its hotspot resolved, so the card
            // matches what the apply will build.
            if (arrowMaster is not null && arrowEdit is not null)
            {
                arrowMaster = arrowEdit.Render(arrowMaster);
                arrowHotspot = arrowEdit.ResolveHotspot(arrowHotspot);
            }
            if (handMaster is not null && handEdit is not null)
            {
                handMaster = handEdit.Render(handMaster);
                handHotspot = handEdit.ResolveHotspot(handHotspot);
            }

            var preview = new PairPreview(
                new CursorPreviewViewModel(CursorRole.Arrow, arrowMaster, arrowHotspot, frame, scale, dpi, s),
                new CursorPreviewViewModel(CursorRole.Hand, handMaster, handHotspot, frame, scale, dpi, s),
                arrowMaster, handMaster, arrowHotspot, handHotspot, changesArrow, changesHand, frame);

            // The first try cursors are built in the same worker call; later scale changes go
            // through OnScaleChanged.
            var built = preview.BuildTryCursors(services.CurBuilder, scale);
            preview.TryArrow = built.Arrow;
            preview.TryHand = built.Hand;
            return preview;
        }

        public TryCursors BuildTryCursors(ICursorFileBuilder builder, double scale)
        {
            // For example, an arrow-only mode yields an arrow cursor and a null hand.
            var arrow = _changesArrow ? BuildCur(builder, _arrowMaster, _arrowHotspot, Frame, scale) : null;
            var hand = _changesHand ? BuildCur(builder, _handMaster, _handHotspot, Frame, scale) : null;
            return new TryCursors(arrow, hand);
        }

        private static byte[]? BuildCur(ICursorFileBuilder builder, RgbaImage? master,
            GridHotspot hotspot, int frame, double scale)
        {
            // A role without artwork yields no cursor rather than an error.
            if (master is null) return null;
            try
            {
                return builder.BuildCur(master, hotspot, new CursorBuildOptions
                {
                    FrameSizes = new[] { frame },
                    ArtScale = ArtScaleChoice.ValidOrDefault(scale),
                });
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// A representative width of 48 is used as is; a width of 8 or 512, an unavailable probe or
        /// a probe error all fall back to 32.
        /// </summary>
        private static int ProbeFrame(WindowsServices services)
        {
            try
            {
                var representative = services.Probe.Probe(CursorRole.Arrow);
                if (representative.Available && representative.Width >= 16 && representative.Width <= 256)
                    return representative.Width;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            return DefaultFrameSize;
        }
    }

    private sealed class TryCursors
    {
        public TryCursors(byte[]? arrow, byte[]? hand)
        {
            Arrow = arrow;
            Hand = hand;
        }

        public byte[]? Arrow { get; }
        public byte[]? Hand { get; }
    }

    /// What the current cursors looked like immediately before an attempt,
    /// from which the attempt's own undo is derived.
    internal sealed class Snapshot
    {
        private Snapshot(SchemeStatus status, HashSet<long> libraryIds, Dictionary<CursorRole, double> scales)
        {
            Status = status;
            LibraryIds = libraryIds;
            Scales = scales;
        }

        public SchemeStatus Status { get; }
        public HashSet<long> LibraryIds { get; }
        public Dictionary<CursorRole, double> Scales { get; }

        public static Snapshot Read(WindowsServices services)
        {
            // Read on a worker thread by every caller in this class, since it queries the scheme,
            // the library and the journal.
            var status = services.SchemeService.GetStatus();

            // The library ids let the undo plan tell which pairs were already saved before the
            // attempt.
            var ids = new HashSet<long>();
            foreach (var entry in services.Library.ListEntries().Entries)
                ids.Add(entry.Id);

            return new Snapshot(status, ids, ReadScales(services));
        }

        /// The art scale each role was applied at, from the journal.
        internal static Dictionary<CursorRole, double> ReadScales(WindowsServices services)
        {
            // A missing or unreadable journal gives an empty map, so ScaleFor falls back to the
            // current scale; a role listed twice keeps its last entry.
            var scales = new Dictionary<CursorRole, double>();
            try
            {
                var store = new AppliedJournalStore(services.Paths);
                if (store.TryLoad(out var journal, out _) == JournalLoadStatus.Ok && journal is not null)
                    foreach (var role in journal.AppliedRoles)
                        scales[role.Role] = role.ArtScale;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            return scales;
        }
    }

    /// The undo an attempt created: the plan plus the art scale each role
    /// should come back at. Roles without a remembered scale fall back to
    /// the current size.
    internal sealed class UndoAction
    {
        private readonly Dictionary<CursorRole, double> _scales;

        public UndoAction(UndoPlan plan, Dictionary<CursorRole, double> scales, double currentScale)
        {
            Plan = plan;
            _scales = scales;
            CurrentScale = currentScale;
        }

        public UndoPlan Plan { get; }
        public double CurrentScale { get; }

        public double ScaleFor(IReadOnlyList<CursorRole> roles)
        {
            // The first role with a remembered scale in (0, 1] wins: roles [Arrow, Hand] with
            // {Hand: 0.5} give 0.5, while {Arrow: 1.5} is out of range and gives CurrentScale.
            foreach (var role in roles)
                if (_scales.TryGetValue(role, out var scale) && scale is > 0 and <= 1)
                    return scale;
            return CurrentScale;
        }
    }

    /// Outcome of one combined confirm-apply operation.
    private sealed class ApplyOutcome
    {
        /// <summary>
        /// Result is null when Error is set, because the exception is caught before a result
        /// exists.
        /// </summary>
        public ApplyResult? Result { get; set; }
        public UndoAction? Undo { get; set; }
        /// <summary>
        /// Set only after a registry error, by running the rollback from the snapshot.
        /// </summary>
        public bool RolledBack { get; set; }
        public Exception? Error { get; set; }
    }

    private sealed class RestoreOutcome
    {
        /// <summary>
        /// Read first in the restore item; null only if reading it threw.
        /// </summary>
        public TrailUiState? Trail { get; set; }
        public Snapshot? Before { get; set; }
        /// <summary>
        /// True when the scheme status allowed a restore of the previous cursors; the restore undo
        /// and the SchemeChanged event depend on it.
        /// </summary>
        public bool HadCursors { get; set; }
        public RestoreResult? Result { get; set; }
        public Exception? Error { get; set; }
    }

    private sealed class ToastPayload
    {
        private Action? _expired;

        public ToastPayload(Func<Task>? undo, Action? expired)
        {
            Undo = undo;
            _expired = expired;
        }

        public Func<Task>? Undo { get; }

        public void Expire()
        {
            // The handler is cleared before it runs, so replace, dismiss, tick and Dispose can all
            // call Expire and it runs at most once.
            var handler = _expired;
            _expired = null;
            handler?.Invoke();
        }
    }
}

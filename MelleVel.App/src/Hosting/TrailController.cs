/*
 * Joins the trail host client and the local trail library behind ITrailControl: it resolves preset
 * ids to manifests, turns the trail on and off, and reports a TrailUiState to the presentation
 * layer. Preset lookup tries the built-in catalog with its local customizations, then the library
 * cache, then the remote API, and commits downloads to the library. Turning on commits the
 * manifest, checks it against policy, asks the host to run it and waits until the host reports it
 * running. A two-second timer and GetState both go through Refresh, which builds the state from a
 * host snapshot and raises StateChanged when a previously stored state differs. Both caches are
 * guarded by _gate and timestamped with a monotonic stopwatch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.Core.Api;
using MelleVel.Core.Trails;
using MelleVel.Trails;
using MelleVel.Trails.Presets;
using MelleVel.TrailHost;
using MelleVel.Windows;

namespace MelleVel.App.Hosting;

/// <summary>
/// The app's view of the trail subsystem: <see cref="TrailHostClient"/> (desired state,
/// host-status file and control dispatch) joined with <see cref="TrailLibraryStore"/> (the cached
/// manifests) behind the presentation layer's <see cref="ITrailControl"/> seam.
/// </summary>
internal sealed class TrailController : ITrailControl, IDisposable
{
    /// <summary>
    /// Background refresh period. GetState reuses a result for CacheLifetime, and machine policy is
    /// reread after PolicyLifetime.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2.0);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PolicyLifetime = TimeSpan.FromSeconds(30);

    private readonly WindowsServices _services;
    private readonly TrailHostClient _client;
    private readonly TrailLibraryStore _library;
    private readonly TrailCustomizationStore _customizations;
    private readonly SynchronizationContext _ui;
    private readonly Timer _poll;
    private readonly object _gate = new();
    /// <summary>
    /// Timestamps are elapsed times on this stopwatch, so wall-clock changes do not affect cache
    /// expiry.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _disposed;
    private TrailUiState _state = TrailUiState.Off;
    /// <summary>
    /// MinValue marks "never refreshed". Refresh treats the first stored state as a baseline and
    /// raises no event for it.
    /// </summary>
    private TimeSpan _stateAt = TimeSpan.MinValue;
    private ManagedPolicies _policies = ManagedPolicies.NotConfigured;
    private TimeSpan _policiesAt = TimeSpan.MinValue;

    /// <summary><paramref name="helperExePath"/> and <paramref name="scope"/> are seams; by default
    /// the helper is this process's own exe.</summary>
    public TrailController(
        WindowsServices services, string? helperExePath = null, string? scope = null
    )
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _library = new TrailLibraryStore(services.Paths, services.Clock, services.Policy);
        _customizations = new TrailCustomizationStore(services.Paths, services.Clock);
        var launch = new TrailHostLaunch(helperExePath ?? OwnExePath())
        {
            DataRoot = services.Paths.DataRoot,
        };
        _client = new TrailHostClient(services.Paths, services.Clock, launch, scope);
        // Captures the constructing thread's context so StateChanged can be posted back to it. If
        // there is none, the null is kept and RaiseStateChanged invokes handlers on whichever
        // thread refreshed.
        _ui = SynchronizationContext.Current!;
        // The first tick comes one interval after construction, not immediately.
        _poll = new Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    /// <summary>Raised when the polled trail state changes.</summary>
    public event EventHandler? StateChanged;

    public ManagedPolicies Policies => ReadPolicies();

    public string? DefaultPresetId
    {
        get
        {
            // A preset id remembered in the host's desired state wins, even if trails are
            // currently off.
            var remembered = _client.Read().Desired.PresetId;
            if (remembered != null)
                return remembered.Value.ToString(CultureInfo.InvariantCulture);

            // First run: the first built-in preset, not the library's lowest id.
            foreach (var preset in BuiltInTrailPresets.All)
                return preset.Id.ToString(CultureInfo.InvariantCulture);
            // Reached only when the built-in catalog is empty.
            return null;
        }
    }

    public TrailHostSnapshot ReadHost() => _client.Read();

    public TrailUiState GetState()
    {
        lock (_gate)
        {
            // A state younger than 250 ms is returned without reading the host. Otherwise the lock
            // is released before Refresh, which takes it again itself.
            if (_stateAt != TimeSpan.MinValue && _clock.Elapsed - _stateAt < CacheLifetime)
                return _state;
        }
        return Refresh();
    }

    public async Task<TrailFetch> GetPresetAsync(
        string presetId, UiLanguage language, CancellationToken token
    )
    {
        long id;
        try { id = ParseId(presetId); }
        catch (Exception e) when (e is ArgumentException or ArgumentOutOfRangeException)
        {
            // A malformed id becomes a ProtocolError result instead of an exception, so callers
            // handle it like any other failed fetch.
            return TrailFetch.Failed(ApiStatus.ProtocolError, e.Message);
        }

        // The desktop cache holds exactly what was downloaded and nothing else (no built-in
        // manifest is copied there), so a built-in answers from its fixed catalog.
        TrailFetch? builtIn = BuiltIn(id);
        if (builtIn != null)
        {
            // A locally customized built-in preset is the effective preset.
            TrailManifest? custom = _customizations.Get((int)id);
            return custom is null
                ? builtIn
                : TrailFetch.Found(custom, TrailFetchOrigin.Cached);
        }

        // The library lookup runs on the thread pool. With ConfigureAwait(true), the method
        // resumes on the caller's context afterwards.
        TrailManifest? cached = await Task.Run(() =>
        {
            return _library.TryGet(id, out TrailLibraryEntry entry) ? entry.Manifest : null;
        }, token).ConfigureAwait(true);
        if (cached != null)
            return TrailFetch.Found(cached, TrailFetchOrigin.Cached);

        ApiResult<TrailManifest> fetched;
        try
        {
            // The request language follows the caller's UiLanguage, mapped to the API's language
            // code.
            fetched = await _services.Api
                .GetTrailAsync(id, UiLanguages.ApiLanguage(language), token)
                .ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The download failed: fall back to the built-in catalog or report the exception.
            return BuiltIn(id)
                ?? TrailFetch.Failed(ApiStatus.Unavailable,
                    e.GetType().Name + ": " + e.Message);
        }
        if (fetched.IsOk && fetched.Value is { } manifest)
        {
            // The download is committed before it is returned, so the next lookup for this id is
            // answered from the library as Cached.
            await Task.Run(() => _library.Commit(manifest), token).ConfigureAwait(true);
            return TrailFetch.Found(manifest, TrailFetchOrigin.Remote);
        }
        // Not found and invalid responses are answers, not outages. Any other failure falls
        // back to the catalog.
        if (fetched.Status != ApiStatus.NotFound && fetched.Status != ApiStatus.ProtocolError
            && BuiltIn(id) is { } fallback)
            return fallback;
        // The result carries the API's own status and message.
        return TrailFetch.Failed(fetched.Status, fetched.Message);
    }

    /// <summary>
    /// ParseId runs before any Task exists, so a malformed id throws ArgumentException directly to
    /// the caller rather than returning a faulted task.
    /// </summary>
    public Task TurnOnAsync(string presetId) => TurnOnAsync(ParseId(presetId));

    public async Task TurnOnAsync(TrailManifest manifest)
    {
        if (manifest is null)
            throw new ArgumentNullException(nameof(manifest));

        // Committing first means a later lookup of this id, including Compose's name lookup, finds
        // the manifest in the library.
        await Task.Run(() => _library.Commit(manifest)).ConfigureAwait(true);
        await StartAsync(manifest).ConfigureAwait(true);
    }

    public async Task TurnOffAsync()
    {
        await Task.Run(() =>
        {
            // TurnOff is sent first, then the helper gets at most 2 seconds to stop before the
            // caller receives a TimeoutException.
            _client.TurnOff();
            if (!_client.StopAndWait(TimeSpan.FromSeconds(2)))
                throw new TimeoutException("The trail did not stop in time. Please try again.");
        }).ConfigureAwait(true);
        // Refreshing right away makes StateChanged report the new state without waiting for the
        // next poll tick.
        Refresh();
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Poll checks the same flag, because a tick can still arrive
        // after the timer is disposed.
        if (_disposed)
            return;
        _disposed = true;
        _poll?.Dispose();
    }

    /// <summary>The Main Window entry point: resolve the preset and turn it on.</summary>
    private async Task TurnOnAsync(long id)
    {
        // The language comes from the saved setting, with the current UI culture passed for
        // resolution.
        UiLanguage language = UiLanguages.ResolveSetting(
            _services.Settings.Language,
            CultureInfo.CurrentUICulture.Name
        );
        TrailFetch fetched = await GetPresetAsync(
            id.ToString(CultureInfo.InvariantCulture), language, CancellationToken.None
        ).ConfigureAwait(true);
        // A failed fetch becomes an exception whose text uses the fetch message, or the status
        // name when there is no message.
        if (!fetched.IsOk)
            throw new InvalidOperationException(
                "Trail preset " + id + " is not available: " + (fetched.Message ?? fetched.Status.ToString())
            );
        // IsOk was checked above, so the manifest is taken as non-null.
        await TurnOnAsync(fetched.Manifest!).ConfigureAwait(true);
    }

    /// <summary>Static presets and the same fixed catalog used by clean-install first-run state.</summary>
    private static TrailFetch? BuiltIn(long id)
    {
        // Ids outside 1 to int.MaxValue cannot be built-in. For example, 3000000000 returns null
        // without a catalog lookup.
        if (id is < 1 or > int.MaxValue)
            return null;
        TrailPresetDefinition? preset = BuiltInTrailPresets.Find((int)id);
        if (preset is null)
            return null;
        // The preset's numbers, options and colors are copied into new collections; the
        // dictionaries use ordinal key comparison.
        var numbers = new System.Collections.Generic.Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var number in preset.Numbers)
            numbers[number.Key] = number.Value;
        var options = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var option in preset.Options)
            options[option.Key] = option.Value;
        var colors = new System.Collections.Generic.List<uint>();
        foreach (var color in preset.Colors)
            colors.Add(color);
        return TrailFetch.Found(
            new TrailManifest(
                preset.Id,
                "builtin",
                preset.NameFor(UiLanguages.ApiLanguage(UiLanguage.Ukrainian)),
                preset.NameFor(UiLanguages.ApiLanguage(UiLanguage.English)),
                preset.Effect,
                numbers,
                colors,
                options,
                preset.Flashing,
                null
            ),
            TrailFetchOrigin.BuiltIn
        );
    }

    private async Task StartAsync(TrailManifest manifest)
    {
        // The manifest is checked against the start policy with the StartupRestore origin. A
        // refusal throws before the host is asked to do anything.
        TrailDecision decision = TrailPolicy.Evaluate(
            TrailStartOrigin.StartupRestore,
            manifest.ToPreset(),
            Environment()
        );
        if (!decision.IsAllowed)
            throw new InvalidOperationException("The trail may not start: " + decision.PrimaryRefusal + ".");

        // Turn on is fire-and-forget; the helper picks up the preset within a few poll ticks,
        // and we wait for that here.
        await Task.Run(() => _client.TurnOn(manifest.Id)).ConfigureAwait(true);
        var startup = Stopwatch.StartNew();
        while (true)
        {
            TrailHostSnapshot host = _client.Read();
            // All three must hold: the desired state is enabled, the host is alive, and the host
            // reports this exact preset id.
            if (host.Desired.Enabled && host.IsAlive && host.Status.PresetId == manifest.Id)
                break;
            // With 50 ms between reads, the loop checks about a hundred times before giving up
            // after 5 seconds, and includes the last host status in the message.
            if (startup.Elapsed >= TimeSpan.FromSeconds(5))
                throw new TimeoutException("The trail did not start. " + host.Status);
            await Task.Delay(50).ConfigureAwait(true);
        }
        // Refreshes after the host confirms, so StateChanged sees the running preset.
        Refresh();
    }

    /// <summary>
    /// The start-time environment: policy is read from the machine, Kids mode is always on for the
    /// preset cards, and the effects are those the engine supports.
    /// </summary>
    private TrailEnvironment Environment() => new()
    {
        Policies = ReadPolicies(),
        KidsMode = true,
        SupportedEffects = new TrailEngine().SupportedEffects,
    };

    /// <summary>
    /// The machine policy, cached for <see cref="PolicyLifetime"/>.
    /// </summary>
    private ManagedPolicies ReadPolicies()
    {
        lock (_gate)
        {
            // A policy read within the last 30 seconds is reused. The registry read below runs
            // outside the lock, so it does not hold up GetState callers.
            if (_policiesAt != TimeSpan.MinValue
                && _clock.Elapsed - _policiesAt < PolicyLifetime)
                return _policies;
        }
        ManagedPolicies policies = ManagedPolicies.FromRegistry(_services.MachineRegistry);
        lock (_gate)
        {
            _policies = policies;
            _policiesAt = _clock.Elapsed;
        }
        return policies;
    }

    private TrailUiState Refresh()
    {
        // The host is read and the state built outside the lock. Only the swap of the stored state
        // and its timestamp is guarded.
        TrailUiState state = Compose(_client.Read());
        bool raise;
        lock (_gate)
        {
            // An event is raised only when a previous state exists and differs from the new one in
            // a field compared by SameState.
            raise = _stateAt != TimeSpan.MinValue && !SameState(_state, state);
            _state = state;
            _stateAt = _clock.Elapsed;
        }
        // The event is raised after the lock is released, so handlers that call GetState do not
        // run inside it.
        if (raise)
            RaiseStateChanged();
        return state;
    }

    private void Poll()
    {
        // The timer can still fire once after the controller was disposed.
        if (_disposed)
            return;
        // Runs on a timer thread; any failure is dropped, and the next tick two seconds later
        // tries again.
        try { Refresh(); }
        catch (Exception)
        {
            // The poll is best-effort; the next tick simply retries.
        }
    }

    private TrailUiState Compose(TrailHostSnapshot snapshot)
    {
        // Policy is checked first, so NotAllowedByPolicy is reported even while the host is on.
        if (!ReadPolicies().AreTrailsAllowed)
            return TrailUiState.NotAllowedByPolicy;
        if (!snapshot.IsOn)
            return TrailUiState.Off;

        // An on snapshot is taken to carry a desired preset id.
        long id = snapshot.Desired.PresetId!.Value;
        string presetId = id.ToString(CultureInfo.InvariantCulture);
        // A downloaded preset gets its cached manifest name.
        string? name = _library.TryGet(id, out TrailLibraryEntry entry)
            ? entry.Manifest.Name
            : null;
        // Built-in manifests are not downloaded but always have a displayable name.
        TrailPresetDefinition? preset = id is <= int.MaxValue
            ? BuiltInTrailPresets.Find((int)id) : null;
        // A built-in preset replaces that with its name translated for the current UI language.
        if (preset != null)
            name = UiTranslationCatalog.Preset(
                UiLanguages.ResolveSetting(_services.Settings.Language, CultureInfo.CurrentUICulture.Name),
                presetId,
                preset.NameFor("en"),
                preset.NameFor("uk"));

        // A pause in the desired state at the current UTC time is reported with the User reason.
        // Otherwise, any pause comes from the host's own status and reason.
        bool pausedByDesired = snapshot.Desired.IsPausedAt(_services.Clock.UtcNow);
        bool paused = pausedByDesired || snapshot.Status.IsPaused;
        TrailPauseReason reason = pausedByDesired ? TrailPauseReason.User : snapshot.Status.PausedReason;
        return TrailUiState.Running(presetId, name, paused, reason);
    }

    /// <summary>
    /// These six fields decide whether a refresh counts as a change; any other difference raises no
    /// event.
    /// </summary>
    private static bool SameState(TrailUiState a, TrailUiState b) =>
        a.Availability == b.Availability &&
        a.IsOn == b.IsOn &&
        a.IsPaused == b.IsPaused &&
        a.PauseReason == b.PauseReason &&
        a.PresetId == b.PresetId &&
        a.PresetName == b.PresetName;

    private void RaiseStateChanged()
    {
        // The handler list is copied first, so an unsubscribe on another thread cannot make it
        // null between the check and the call.
        EventHandler? handler = StateChanged;
        if (handler is null)
            return;
        // Handlers are posted to the captured context when called from another thread, such as the
        // poll timer. On that context, they run synchronously.
        if (_ui is not null && _ui != SynchronizationContext.Current)
            _ui.Post(_ => handler(this, EventArgs.Empty), null);
        else
            handler(this, EventArgs.Empty);
    }

    private static long ParseId(string presetId)
    {
        // Rejects empty input, more than 10 characters and a leading zero. For example, "042"
        // fails here, and "12a" fails in the loop below.
        if (string.IsNullOrEmpty(presetId) || presetId.Length > 10 || presetId[0] == '0')
            throw new ArgumentException("A trail preset id is 1-10 digits without a leading zero.", nameof(presetId));
        long id = 0;
        foreach (char c in presetId)
        {
            if (c is < '0' or > '9')
                throw new ArgumentException("A trail preset id contains only digits.", nameof(presetId));
            // At most ten digits, so the largest value, 9999999999, fits in a long without
            // overflow. Ids above int.MaxValue parse but never match a built-in preset.
            id = id * 10 + (c - '0');
        }
        if (id is < 1 or > 9_999_999_999L)
            throw new ArgumentOutOfRangeException(nameof(presetId));
        return id;
    }

    /// <summary>
    /// This process's own exe, which is the binary the trail helper lives in.
    /// </summary>
    private static string OwnExePath()
    {
        using Process self = Process.GetCurrentProcess();
        // The helper is launched from this exe, so a process without a readable main module path
        // cannot host the trail.
        string? path = self.MainModule?.FileName;
        if (string.IsNullOrEmpty(path))
            throw new InvalidOperationException("The trail helper needs this process's exe path.");
        return path;
    }
}

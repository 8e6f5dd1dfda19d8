using System;
using MelleVel.Core.Trails;
using MelleVel.Trails.Presets;

namespace MelleVel.TrailHost;

/// <summary>
/// The helper's decisions, apart from its window: each poll reads the desired state and the preset,
/// evaluates the policy, builds the effect when the preset changes, chooses the pause and writes the
/// status. No Windows calls: the window part passes in what Windows reports.
/// </summary>
internal sealed class TrailHostState
{
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(5);
    private readonly TrailHostOptions _options;
    private readonly ITrailEffectFactory _engine;
    private readonly TrailStateStore _store;
    private readonly TrailLibraryStore _library;
    private readonly int _pid;
    private readonly DateTimeOffset _startedAt;
    private readonly double _scale;
    private string? _presetKey;
    private bool _started;
    private DateTimeOffset _savedAt = DateTimeOffset.MinValue;

    public TrailHostState(TrailHostOptions options, ITrailEffectFactory engine, int pid, DateTimeOffset startedAt, double scale)
    {
        _options = options;
        _engine = engine;
        _store = new TrailStateStore(options.Paths, options.Clock);
        _library = new TrailLibraryStore(options.Paths, options.Clock);
        _pid = pid;
        _startedAt = startedAt;
        _scale = scale;
    }

    /// <summary>The effect to draw; replaced (a new object) when the preset changes.</summary>
    public ITrailEffect? Effect { get; private set; }
    public long? PresetId { get; private set; }
    public TrailPauseReason Pause { get; private set; }
    /// <summary>Set once the helper should end.</summary>
    public TrailExitReason Exit { get; private set; }

    /// <summary>
    /// One poll. False when the helper should exit (see <see cref="Exit"/>). The Windows animations
    /// setting refuses a start; once running, turning animations off pauses instead.
    /// </summary>
    public bool Poll(TrailPauseReason windowsPause, bool animationsEnabled)
    {
        if (Exit != TrailExitReason.None) return false;
        TrailDesiredState desired = _store.LoadDesired(out string problem);
        // An unreadable file (being replaced, locked) keeps the current state until the next poll.
        if (problem.Length > 0 && _started) return true;
        // An enabled state always names a preset (TrailDesiredState refuses one without).
        if (!desired.Enabled) return Stop(TrailExitReason.TurnedOff);
        long id = desired.PresetId!.Value;
        if (!TryLoad(id, out TrailPreset? preset, out string version)) return Stop(TrailExitReason.PresetInvalid);

        TrailEnvironment environment = _options.Environment();
        environment.SupportedEffects = _engine.SupportedEffects;
        environment.WindowsAnimationsEnabled = animationsEnabled || _started;
        TrailDecision decision = TrailPolicy.Evaluate(TrailStartOrigin.Host, preset!, environment);
        if (!decision.IsAllowed) return Stop(ExitFor(decision.PrimaryRefusal));

        bool changed = false;
        string key = id + "/" + version;
        if (key != _presetKey)
        {
            try { Effect = _engine.Create(preset!, unchecked((int)id), _scale); }
            catch (NotSupportedException) { return Stop(TrailExitReason.EffectUnsupported); }
            catch (ArgumentException) { return Stop(TrailExitReason.PresetInvalid); }
            _presetKey = key;
            changed = PresetId != id;
            PresetId = id;
        }

        TrailPauseReason pause = desired.IsPausedAt(_options.Clock.UtcNow) ? TrailPauseReason.User
            : windowsPause != TrailPauseReason.None ? windowsPause
            : animationsEnabled ? TrailPauseReason.None : TrailPauseReason.AnimationsOff;
        changed |= pause != Pause || !_started;
        Pause = pause;
        _started = true;
        if (changed || _options.Clock.UtcNow - _savedAt >= Heartbeat)
            _savedAt = _store.SaveStatus(TrailStatus.Running(_pid, _startedAt, PresetId, Pause)).UpdatedAt!.Value;
        return true;
    }

    /// <summary>The stop signal: a helper whose trail was turned off reports that, else the request.</summary>
    public void StopRequested() =>
        Stop(_store.LoadDesired().Enabled ? TrailExitReason.StopRequested : TrailExitReason.TurnedOff);

    public void Fail() => Stop(TrailExitReason.Error);

    /// <summary>The tray's "Pause 1 hour".</summary>
    public void PauseForAnHour() => _store.UpdateDesired(s => s.PauseUntil(_options.Clock.UtcNow.AddHours(1)));

    /// <summary>The tray's "Turn trail off".</summary>
    public void TurnOff() => _store.UpdateDesired(s => s.TurnOff());

    /// <summary>Writes the final status; call once, as the helper ends.</summary>
    public void Finish() => _store.SaveStatus(TrailStatus.Exited(Exit == TrailExitReason.None ? TrailExitReason.StopRequested : Exit, PresetId));

    private bool Stop(TrailExitReason reason)
    {
        if (Exit == TrailExitReason.None) Exit = reason;
        return false;
    }

    /// <summary>The preset the app committed to the library, else the built-in of that id.</summary>
    private bool TryLoad(long id, out TrailPreset? preset, out string version)
    {
        if (_library.TryGet(id, out var entry))
        {
            preset = entry.Manifest.ToPreset();
            version = entry.Manifest.Version;
            return true;
        }
        TrailPresetDefinition? builtIn = id <= int.MaxValue ? BuiltInTrailPresets.Find((int)id) : null;
        preset = builtIn?.ToPreset("en");
        version = "builtin";
        return preset != null;
    }

    private static TrailExitReason ExitFor(TrailRefusals refusal) => refusal switch
    {
        TrailRefusals.EffectNotSupported => TrailExitReason.EffectUnsupported,
        TrailRefusals.WindowsAnimationsOff => TrailExitReason.AnimationsOff,
        _ => TrailExitReason.Policy,
    };
}

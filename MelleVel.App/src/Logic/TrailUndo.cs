namespace MelleVel.App.Logic;

/// <summary>
/// What the undo action on the toast means: with a trail already running,
/// undo restores the previous preset; with none running, undo turns the
/// pending preset off.
/// </summary>
public static class TrailUndo
{
    /// <summary>The toast a given pre-apply state earns after undo.</summary>
    public static ToastKind ToastAfterUndo(TrailUiState? before) =>
        RestartsPreviousPreset(before) ? ToastKind.Restored : ToastKind.TrailOff;

    /// <summary>True when undo will bring a previously running trail back.</summary>
    public static bool RestartsPreviousPreset(TrailUiState? before) =>
        before is { IsOn: true } && !string.IsNullOrEmpty(before.PresetId);

    /// <summary>True when undo ends with nothing running.</summary>
    public static bool ShowsTurnOffToast(TrailUiState? state) => !RestartsPreviousPreset(state);
}

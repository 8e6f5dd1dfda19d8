using System;
using MelleVel.Core.Trails;

namespace MelleVel.App.Logic;

/// <summary>
/// The exact state the Trails shelf renders. "Not in this version" and
/// "not allowed" are different on purpose.
/// </summary>
public sealed class TrailUiState
{
    private TrailUiState(
        TrailAvailability availability,
        bool isOn,
        bool isPaused,
        string? presetId,
        string? presetName,
        TrailPauseReason pauseReason,
        bool policyLocked)
    {
        Availability = availability;
        IsOn = isOn;
        IsPaused = isPaused;
        PresetId = presetId;
        PresetName = presetName;
        // The reason is forced to None when not paused, so a stale reason never shows.
        PauseReason = isPaused ? pauseReason : TrailPauseReason.None;
        IsPolicyLocked = policyLocked;
    }

    /// <summary>What the engine reports about this process.</summary>
    public TrailAvailability Availability { get; }

    /// <summary>Whether a trail is running.</summary>
    public bool IsOn { get; }

    /// <summary>Whether the running trail is suspended.</summary>
    public bool IsPaused { get; }

    /// <summary>The running preset's id.</summary>
    public string? PresetId { get; }

    /// <summary>The running preset's display name.</summary>
    public string? PresetName { get; }

    /// <summary>Why it is paused, when it is.</summary>
    public TrailPauseReason PauseReason { get; }

    /// <summary>True when policy is the reason it is locked.</summary>
    public bool IsPolicyLocked { get; }

    /// <summary>Whether a toggle can be attempted at all.</summary>
    public bool CanToggle => Availability == TrailAvailability.Available;

    /// <summary>A live, turned-on trail with its preset id.</summary>
    public static TrailUiState Running(string presetId, string presetName, bool paused = false, TrailPauseReason pauseReason = TrailPauseReason.None)
    {
        // Blank ids are rejected because undo and logs identify the running trail by it.
        if (string.IsNullOrWhiteSpace(presetId))
            throw new ArgumentException("A running trail has a preset id.", nameof(presetId));
        return new TrailUiState(TrailAvailability.Available, true, paused, presetId, presetName, pauseReason, false);
    }

    /// <summary>A human-readable line for logs — never a translatable UI string.</summary>
    public override string ToString() =>
        Availability != TrailAvailability.Available
            ? Availability + (IsPolicyLocked ? " (policy)" : "")
            : IsOn ? (IsPaused ? "Paused " + PauseReason + " " : "On ") + PresetId : "Off";

    /// <summary>The deliberate product boundary.</summary>
    public static TrailUiState NotInThisVersion { get; } =
        new(TrailAvailability.NotInThisVersion, false, false, null, null, TrailPauseReason.None, false);

    /// <summary>Available in this version but blocked on this machine.</summary>
    public static TrailUiState NotAllowed { get; } =
        new(TrailAvailability.NotAllowed, false, false, null, null, TrailPauseReason.None, false);

    /// <summary>Blocked by policy.</summary>
    public static TrailUiState NotAllowedByPolicy { get; } =
        new(TrailAvailability.NotAllowed, false, false, null, null, TrailPauseReason.None, true);

    /// <summary>Available but turned off.</summary>
    public static TrailUiState Off { get; } =
        new(TrailAvailability.Available, false, false, null, null, TrailPauseReason.None, false);
}

using System;
using System.Threading;
using System.Threading.Tasks;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.Trails;

namespace MelleVel.App.Presentation;

/// <summary>The presentation layer's seam to the trail subsystem.</summary>
internal interface ITrailControl
{
    event EventHandler StateChanged;

    ManagedPolicies Policies { get; }

    /// <summary>The preset a plain "turn on" starts, or null when there is none.</summary>
    string? DefaultPresetId { get; }

    TrailUiState GetState();

    Task<TrailFetch> GetPresetAsync(string presetId, UiLanguage language, CancellationToken token);

    Task TurnOnAsync(string presetId);

    Task TurnOnAsync(TrailManifest manifest);

    Task TurnOffAsync();
}

using System;
using MelleVel.Core.Trails;

namespace MelleVel.TrailHost;

/// <summary>What the trail helper needs from the process that starts it.</summary>
public sealed class TrailHostOptions
{
    public IAppPaths Paths { get; set; }
    public IClock Clock { get; set; }
    /// <summary>Called again on every poll, so a machine policy change reaches a running helper.</summary>
    public Func<TrailEnvironment> Environment { get; set; }
    /// <summary>Language code for the tray menu ("en", "uk"); null lets the helper follow Windows.</summary>
    public string? UiLanguage { get; set; }
    public bool ShowTrayIcon { get; set; }
}

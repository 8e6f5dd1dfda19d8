using System;
using System.Diagnostics;

namespace MelleVel.TrailHost;

/// <summary>Starts the helper: the app's own exe with the one argument <c>--trail-host</c>.</summary>
public sealed class TrailHostLaunch
{
    internal const string Argument = "--trail-host";
    /// <summary>The variable the helper reads its data root from (the app's DevEnvironment.DataRootVariable).</summary>
    internal const string DataRootVariable = "MELLEVEL_DATA_ROOT";

    public TrailHostLaunch(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) throw new ArgumentException("The helper needs an exe path.", nameof(exePath));
        ExePath = exePath;
    }

    internal string ExePath { get; }
    /// <summary>The data root the helper works in; null leaves the default per-user root.</summary>
    public string? DataRoot { get; set; }

    /// <summary>A non-null <paramref name="scope"/> reaches the helper in its environment.</summary>
    internal void Start(string? scope)
    {
        var start = new ProcessStartInfo(ExePath, Argument) { UseShellExecute = false };
        if (DataRoot != null) start.EnvironmentVariables[DataRootVariable] = DataRoot;
        if (scope != null) start.EnvironmentVariables[TrailHostNames.ScopeVariable] = scope;
        using (Process.Start(start)) { }
    }
}

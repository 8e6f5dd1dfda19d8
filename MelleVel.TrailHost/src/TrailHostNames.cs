using System;
using System.Security.Principal;

namespace MelleVel.TrailHost;

/// <summary>
/// The helper's named objects. Both are Local, so each Windows session has its own helper; the
/// scope (by default the user's SID) keeps users apart. The helper holds the mutex while it runs and
/// exits when the stop event is set.
/// </summary>
internal static class TrailHostNames
{
    /// <summary>Carries a non-default scope from the launching app to the helper.</summary>
    public const string ScopeVariable = "MELLEVEL_TRAIL_SCOPE";

    public static string Mutex(string scope) => @"Local\MelleVel.TrailHost." + scope;
    public static string Stop(string scope) => @"Local\MelleVel.TrailHost." + scope + ".Stop";

    public static string DefaultScope()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new InvalidOperationException("The current Windows user has no SID.");
    }
}

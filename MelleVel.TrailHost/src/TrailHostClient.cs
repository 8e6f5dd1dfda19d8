using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using MelleVel.Core.Trails;

namespace MelleVel.TrailHost;

/// <summary>
/// The app's side of the helper: it writes the desired state, reads the helper's status and asks a
/// running helper to stop.
/// </summary>
public sealed class TrailHostClient
{
    private readonly TrailStateStore _store;
    private readonly TrailHostLaunch _launch;
    private readonly string? _scope;

    /// <summary><paramref name="scope"/> null is the current user (one helper per user session).</summary>
    public TrailHostClient(IAppPaths paths, IClock clock, TrailHostLaunch launch, string? scope)
    {
        _store = new TrailStateStore(paths ?? throw new ArgumentNullException(nameof(paths)), clock);
        _launch = launch ?? throw new ArgumentNullException(nameof(launch));
        _scope = scope;
    }

    public TrailHostSnapshot Read()
    {
        TrailStatus status = _store.LoadStatus();
        return new TrailHostSnapshot(_store.LoadDesired(), status, status.IsAlive(ProcessStartTime));
    }

    /// <summary>Wants this preset on and starts the helper when none runs; the helper picks the preset up itself.</summary>
    public void TurnOn(long presetId)
    {
        _store.UpdateDesired(s => s.TurnOn(presetId));
        if (!Read().IsAlive) _launch.Start(_scope);
    }

    public void TurnOff() => _store.UpdateDesired(s => s.TurnOff());

    /// <summary>Asks the helper to exit and waits; true once no helper runs.</summary>
    public bool StopAndWait(TimeSpan timeout) => Stop(_scope ?? TrailHostNames.DefaultScope(), timeout, () => Read().IsAlive);

    /// <summary>Stops the current user's helper without knowing its data root (uninstall).</summary>
    public static bool StopAny(TimeSpan timeout) => Stop(TrailHostNames.DefaultScope(), timeout, () => false);

    /// <summary>Sets the scope's stop event and waits until its mutex is gone and <paramref name="alive"/> is false.</summary>
    private static bool Stop(string scope, TimeSpan timeout, Func<bool> alive)
    {
        var timer = Stopwatch.StartNew();
        if (EventWaitHandle.TryOpenExisting(TrailHostNames.Stop(scope), out EventWaitHandle stop))
            using (stop) stop.Set();
        while (alive() || IsRunning(scope))
        {
            if (timer.Elapsed >= timeout) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    private static bool IsRunning(string scope)
    {
        if (!Mutex.TryOpenExisting(TrailHostNames.Mutex(scope), out Mutex mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>The OS start time of a process, null when it is gone or cannot be read.</summary>
    internal static DateTimeOffset? ProcessStartTime(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return new DateTimeOffset(process.StartTime);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}

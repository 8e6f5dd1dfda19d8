using System;
using System.Diagnostics;
using System.Threading;
using MelleVel.Core.Trails;

namespace MelleVel.TrailHost;

/// <summary>The trail helper process (<c>--trail-host</c>): draws the wanted trail until it is turned off or stopped.</summary>
public static class TrailHostRunner
{
    /// <summary>
    /// Runs on the calling thread and returns the exit code: 0 on a normal end, including a second
    /// helper that finds one already running in this session. The reason is in the status file.
    /// </summary>
    public static int Run(TrailHostOptions options, ITrailEffectFactory engine, CancellationToken token)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (engine is null) throw new ArgumentNullException(nameof(engine));
        if (options.Paths is null || options.Clock is null || options.Environment is null)
            throw new ArgumentException("The trail helper needs paths, a clock and an environment.", nameof(options));

        string scope = Environment.GetEnvironmentVariable(TrailHostNames.ScopeVariable) is { Length: > 0 } named ? named : TrailHostNames.DefaultScope();
        using var instance = new Mutex(true, TrailHostNames.Mutex(scope), out bool first);
        if (!first) return 0;
        try
        {
            using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, TrailHostNames.Stop(scope));
            using var self = Process.GetCurrentProcess();
            double scale = TrailOverlay.PrepareDpi();
            var state = new TrailHostState(options, engine, self.Id, new DateTimeOffset(self.StartTime), scale);
            try
            {
                using var overlay = new TrailOverlay(state, options, stop, token);
                overlay.Run();
            }
            catch (Exception)
            {
                state.Fail();
                state.Finish();
                throw;
            }
            state.Finish();
            return 0;
        }
        finally
        {
            instance.ReleaseMutex();
        }
    }
}

using System;

namespace MelleVel.App.Logic;

/// <summary>
/// How long a feedback toast stays on screen.
/// </summary>
public static class ToastTiming
{
    /// <summary>The dwell when the OS gives no usable message duration.</summary>
    public static readonly TimeSpan MinimumDwell = TimeSpan.FromSeconds(8);

    /// <summary>
    /// On-screen time: at least <see cref="MinimumDwell"/>, otherwise the
    /// system message duration, capped at 300 seconds.
    /// </summary>
    public static TimeSpan Dwell(int? systemMessageDurationSeconds)
    {
        // Null, zero or negative durations fall back to the 8-second minimum.
        if (systemMessageDurationSeconds is null or <= 0)
            return MinimumDwell;

        // Capped at 300 seconds first, then never below 8, e.g. 5 gives 8 and 1000 gives 300.
        var native = TimeSpan.FromSeconds(Math.Min(systemMessageDurationSeconds.Value, 300));
        return native > MinimumDwell ? native : MinimumDwell;
    }
}

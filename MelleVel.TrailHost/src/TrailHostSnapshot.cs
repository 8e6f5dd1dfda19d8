using MelleVel.Core.Trails;

namespace MelleVel.TrailHost;

/// <summary>The desired state and the helper's status as read together.</summary>
public sealed class TrailHostSnapshot
{
    public TrailHostSnapshot(TrailDesiredState desired, TrailStatus status, bool isAlive)
    {
        Desired = desired;
        Status = status;
        IsAlive = isAlive;
    }

    public TrailDesiredState Desired { get; }
    public TrailStatus Status { get; }
    /// <summary>The recorded helper process still runs (pid and start time match).</summary>
    public bool IsAlive { get; }
    /// <summary>A trail is wanted and its helper runs; implies a desired preset (an enabled state names one).</summary>
    public bool IsOn => Desired.Enabled && IsAlive;
}

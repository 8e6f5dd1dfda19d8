namespace MelleVel;

/// <summary>
/// The finish contract of an effect: stop emitting and let in-flight motion
/// play out, or cancel immediately.
/// </summary>
public interface ITrailLifecycle
{
    /// <summary>
    /// When true, the effect emits nothing new and lets existing motion run to its end.
    /// </summary>
    bool IsFinishing { get; }

    /// <summary>Absolute expiry time in seconds; only meaningful
    /// while <see cref="IsFinishing"/>.</summary>
    double FinishDeadline { get; }

    /// <summary>Called while finishing. True once the finish is complete.</summary>
    bool Expire(double timeSeconds);

    /// <summary>Completes the finish immediately.</summary>
    void CancelImmediately();
}

using System;

namespace MelleVel.App.Logic;

/// <summary>Whether the preview animates, holds one still frame, or idles.</summary>
public enum TrailPreviewAction
{
    /// <summary>Idle — not even a static frame.</summary>
    Stop,

    /// <summary>Animate at <see cref="TrailPreviewLoop.FrameInterval"/>.</summary>
    Animate,

    /// <summary>One still representative frame.</summary>
    StaticFrame,
}

/// <summary>
/// The preview render cadence — it starts and stops strictly with presence
/// and is rebuilt on every acquisition.
/// </summary>
public sealed class TrailPreviewLoop
{
    /// <summary>A long frame spike must not jump a particle across the whole sample.</summary>
    public const double MaxDeltaSeconds = 0.1d;

    /// <summary>The clamped ceiling of the settable range.</summary>
    public const int MaxFramesPerSecond = 60;

    /// <summary>The clamped floor of the settable range.</summary>
    public const int MinFramesPerSecond = 30;

    /// <summary>The point in time the still frame shows.</summary>
    public const double StaticFrameSeconds = 1.4d;

    private bool _staticDrawn;

    /// <summary>Pure decision, unit-testable without any UI.</summary>
    public static TrailPreviewAction Decide(bool hasPreset, bool visible, bool windowActive, bool reduceMotion)
    {
        if (!hasPreset || !visible) return TrailPreviewAction.Stop;
        if (reduceMotion || !windowActive) return TrailPreviewAction.StaticFrame;
        return TrailPreviewAction.Animate;
    }

    /// <summary>Whether the loop is currently animating.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>How many times the loop has (re)started.</summary>
    public int Starts { get; private set; }

    /// <summary>How many times the loop has stopped.</summary>
    public int Stops { get; private set; }

    /// <summary>How many still frames have been produced.</summary>
    public int StaticFrames { get; private set; }

    /// <summary>Move to a new state, counting every real start and stop.</summary>
    public TrailPreviewAction Update(bool hasPreset, bool visible, bool windowActive, bool reduceMotion)
    {
        var action = Decide(hasPreset, visible, windowActive, reduceMotion);
        // Any non-animating decision ends a running loop first, counting one stop.
        if (action != TrailPreviewAction.Animate && IsRunning)
        {
            IsRunning = false;
            Stops++;
        }

        switch (action)
        {
            case TrailPreviewAction.Animate:
                // Cleared so a later switch back to a still state draws one fresh frame.
                _staticDrawn = false;
                if (!IsRunning) { IsRunning = true; Starts++; }
                return TrailPreviewAction.Animate;
            case TrailPreviewAction.StaticFrame:
                // Repeated still-state updates return Stop, so the caller draws the still frame
                // once per entry into that state.
                if (_staticDrawn) return TrailPreviewAction.Stop; // exactly one still frame
                _staticDrawn = true;
                StaticFrames++;
                return TrailPreviewAction.StaticFrame;
            default:
                _staticDrawn = false;
                return TrailPreviewAction.Stop;
        }
    }

    /// <summary>Called when the backend is recreated, so the next acquisition rebuilds the loop.</summary>
    public void Reset()
    {
        if (IsRunning) { IsRunning = false; Stops++; }
        _staticDrawn = false;
    }

    /// <summary>Clamp one frame delta so a scheduler spike cannot fling a particle.</summary>
    public static double ClampDelta(double seconds)
    {
        // NaN, zero and negative deltas freeze motion instead of moving backwards; e.g. 0.25 s
        // becomes 0.1 s.
        if (double.IsNaN(seconds) || seconds <= 0d) return 0d;
        return Math.Min(seconds, MaxDeltaSeconds);
    }

    /// <summary>Frame interval for one fps value — clamped to the settable range.</summary>
    public static TimeSpan FrameInterval(int framesPerSecond)
    {
        // Requests outside 30 to 60 fps are clamped, e.g. 120 fps gives about 16.7 ms and 10 fps
        // gives about 33.3 ms.
        var clamped = framesPerSecond < MinFramesPerSecond ? MinFramesPerSecond
            : framesPerSecond > MaxFramesPerSecond ? MaxFramesPerSecond
            : framesPerSecond;
        return TimeSpan.FromSeconds(1d / clamped);
    }
}

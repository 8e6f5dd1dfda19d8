using System;
using System.Collections.Generic;

namespace MelleVel.App.Logic;

/// <summary>
/// One particle of the trail demo: its place in the particle run, where along the demo path it
/// sits, and its opacity.
/// </summary>
public readonly struct TrailDemoParticle
{
    /// <summary>Builds one particle: its place in the run, its spot along the path, and its opacity.</summary>
    public TrailDemoParticle(int index, double pathPosition, double opacity)
    {
        Index = index;
        PathPosition = pathPosition;
        Opacity = opacity;
    }

    /// <summary>Place in the particle run.</summary>
    public int Index { get; }

    /// <summary>Along the demo path, 0 at its start and 1 at its end.</summary>
    public double PathPosition { get; }

    /// <summary>Opacity, 1 at birth falling to 0 over 600ms.</summary>
    public double Opacity { get; }
}

/// <summary>
/// The trail demo, frame by frame: where the head is and which particles are alive at a given
/// elapsed time.
/// </summary>
public static class TrailDemoTimeline
{
    /// <summary>Length of one demo cycle, in milliseconds.</summary>
    public static int CycleMs => MotionSpec.TrailDemoMs + MotionSpec.TrailDemoPauseMs;

    /// <summary>
    /// Milliseconds the demo is on screen: two cycles.
    /// </summary>
    public static int TotalMs => CycleMs * MotionSpec.TrailDemoMaxCycles;

    /// <summary>
    /// Whether the demo has run its course. On or after <see cref="TotalMs"/> the animation has
    /// nothing to draw.
    /// </summary>
    public static bool IsFinished(double elapsedMs)
        => elapsedMs >= TotalMs;

    /// <summary>
    /// The head's position along the path, or nothing when the head is not travelling. Each
    /// cycle it travels the path over its first 2.4 seconds, eased with <see cref="Easing"/>,
    /// and is gone for the rest of the cycle.
    /// </summary>
    public static double? Head(double elapsedMs)
    {
        if (elapsedMs < 0 || IsFinished(elapsedMs))
            return null;

        // Time within the current cycle: 4000ms is 400ms into the second cycle.
        double phase = elapsedMs % CycleMs;
        if (phase >= MotionSpec.TrailDemoMs)
            return null;

        // For the first 2400ms of each cycle, the elapsed time is mapped to 0..1 before easing.
        return Ease(Easing, phase / MotionSpec.TrailDemoMs);
    }

    /// <summary>
    /// Every particle that should be on screen. A particle is born when the head reaches its
    /// spot, holds there for 600ms while fading, and is gone; twelve are born 200ms apart over
    /// the 2.4s run.
    /// </summary>
    public static IReadOnlyList<TrailDemoParticle> Particles(double elapsedMs)
    {
        var live = new List<TrailDemoParticle>();
        if (elapsedMs < 0 || IsFinished(elapsedMs))
            return live;

        double phase = elapsedMs % CycleMs;
        const int total = MotionSpec.TrailDemoMaxParticles;
        // 2400 / 12 = 200ms between births. The last particle, born at 2200ms, is gone at 2800ms,
        // well inside the 3600ms cycle.
        double emitMs = (double)MotionSpec.TrailDemoMs / total;

        for (int i = 0; i < total; i++)
        {
            double birth = i * emitMs;
            double age = phase - birth;
            // A particle of age exactly 600 is dropped, so its opacity never reaches 0 on screen.
            if (age < 0 || age >= MotionSpec.TrailDemoParticleFadeMs)
                continue;

            // The position is eased from i/12, so particles sit where the head was when each one
            // was born; the last is at Ease(11/12), short of the path's end.
            live.Add(new TrailDemoParticle(i, Ease(Easing, i / (double)total), 1 - age / MotionSpec.TrailDemoParticleFadeMs));
        }

        return live;
    }

    /// <summary>
    /// The still frame: five particles spread evenly over the first 90% of the path, at full
    /// opacity.
    /// </summary>
    public static IReadOnlyList<TrailDemoParticle> StaticShapes()
    {
        const int count = MotionSpec.TrailDemoStaticShapes;
        var shapes = new List<TrailDemoParticle>(count);
        for (int i = 0; i < count; i++)
        {
            // (i + 0.5) / 5 * 0.9 gives 0.09, 0.27, 0.45, 0.63 and 0.81.
            shapes.Add(new TrailDemoParticle(i, (i + 0.5) / count * 0.9, 1.0));
        }
        return shapes;
    }

    /// <summary>
    /// A point on the demo path at a position along it: the path runs left to right across the
    /// box and swings 40% of its height either way around the box's middle as one sine wave.
    /// </summary>
    public static (double x, double y) PointOnPath(double position, double left, double top, double width, double height)
    {
        double clamped = Math.Max(0, Math.Min(1, position));
        double x = left + clamped * width;
        // The screen y axis points down, so subtracting the sine makes the path rise in its first
        // half: at position 0.25 the point is 40% of the height above the middle.
        double y = top + height / 2 - height * 0.40 * Math.Sin(2 * Math.PI * clamped);
        return (x, y);
    }

    /// <summary>
    /// A cubic-bezier curve's value at input position x, found by bisecting its parameter.
    /// </summary>
    public static double Ease(MotionEasing easing, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;

        double lo = 0, hi = 1, t = x;
        // Bisection relies on the x curve rising steadily over t, which holds while X1 and X2 stay
        // within 0..1. Forty halvings narrow t far below the 1e-7 tolerance.
        for (int i = 0; i < 40; i++)
        {
            t = (lo + hi) / 2;
            double point = Bezier(easing.X1, easing.X2, t);
            if (Math.Abs(point - x) < 1e-7) break;
            if (point < x) lo = t; else hi = t;
        }

        return Bezier(easing.Y1, easing.Y2, t);
    }

    private static double Bezier(double p1, double p2, double t)
    {
        double u = 1 - t;
        // The cubic Bezier's value with its end points fixed at 0 and 1, so only the two control
        // values are passed in.
        return 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t;
    }

    /// <summary>
    /// The demo path's easing: <c>cubic-bezier(0.40, 0.00, 0.20, 1.00)</c>.
    /// </summary>
    public static readonly MotionEasing Easing = new MotionEasing(0.40, 0, 0.20, 1);
}

using System;

namespace MelleVel.Trails.Preview;

public enum SyntheticPathKind
{
    WanderingCurve,
}

/// <summary>
/// A repeatable pointer path inside a box, for drawing an effect without a real pointer.
/// </summary>
public sealed class SyntheticPath
{
    private readonly double _cx, _cy, _rx, _ry, _period, _phase, _wander;

    private SyntheticPath(int left, int top, int width, int height, double period, double phase, double wander)
    {
        _rx = width / 2.0; _ry = height / 2.0;
        _cx = left + _rx; _cy = top + _ry;
        _period = period; _phase = phase; _wander = wander;
    }

    /// <summary>
    /// <paramref name="periodMs"/> is the length of one loop in milliseconds, <paramref name="phase"/>
    /// where in the loop the path starts (0..1), and <paramref name="wander"/> how far (0..1 of the
    /// box) the curve strays up and down around the middle.
    /// </summary>
    public static SyntheticPath Create(SyntheticPathKind kind, int left, int top, int width, int height, double periodMs, double phase, double wander)
    {
        if (kind != SyntheticPathKind.WanderingCurve) throw new ArgumentOutOfRangeException(nameof(kind));
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (double.IsNaN(periodMs) || periodMs <= 0) throw new ArgumentOutOfRangeException(nameof(periodMs));
        return new SyntheticPath(left, top, width, height, periodMs / 1000, phase, Math.Max(0, Math.Min(1, wander)));
    }

    /// <summary>The point at <paramref name="seconds"/>, inside the box.</summary>
    public void Sample(double seconds, out double x, out double y)
    {
        double a = 2 * Math.PI * (seconds / _period + _phase);
        x = _cx + _rx * (0.8 * Math.Sin(a) + 0.2 * Math.Sin(3 * a + 1));
        y = _cy + _ry * _wander * (0.7 * Math.Sin(2 * a) + 0.3 * Math.Sin(5 * a + 2));
    }
}

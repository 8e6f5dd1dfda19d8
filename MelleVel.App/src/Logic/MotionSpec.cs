/*
 * Holds the app's motion numbers as constants and keyframe tracks, with two small value types to
 * describe them. MotionEasing carries the two control points of a cubic Bézier timing curve in
 * KeySpline form. MotionKeyframe pairs a time offset and a property value with an easing. The
 * durations feed MotionPolicy, and AllKeyframeLists yields every track under a name so all of them
 * can be walked, for example to check each easing with IsValidKeySpline.
 */
using System;
using System.Collections.Generic;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Value equality over all four doubles, so two presets built from the same numbers compare
    /// equal.
    /// </summary>
    public readonly struct MotionEasing : IEquatable<MotionEasing>
    {
        public MotionEasing(double x1, double y1, double x2, double y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }

        public double X1 { get; }
        public double Y1 { get; }
        public double X2 { get; }
        public double Y2 { get; }

        /// <summary>
        /// Each preset returns a fresh struct per call; all seven keep every coordinate in [0,1]
        /// and so pass IsValidKeySpline, with Enter's Y1 of 1.0 exactly on the upper bound.
        /// </summary>
        public static MotionEasing Standard { get { return new MotionEasing(0.2, 0.0, 0.0, 1.0); } }
        public static MotionEasing Enter { get { return new MotionEasing(0.16, 1.0, 0.3, 1.0); } }
        public static MotionEasing Exit { get { return new MotionEasing(0.4, 0.0, 1.0, 1.0); } }
        public static MotionEasing InOut { get { return new MotionEasing(0.4, 0.0, 0.2, 1.0); } }
        public static MotionEasing Linear { get { return new MotionEasing(0.0, 0.0, 1.0, 1.0); } }
        /// <summary>
        /// Loop's control points (0.45,0) and (0.55,1) are point-symmetric about the centre, so the
        /// rising and falling halves of the thinking tracks ease alike.
        /// </summary>
        public static MotionEasing Loop { get { return new MotionEasing(0.45, 0.0, 0.55, 1.0); } }
        public static MotionEasing Fall { get { return new MotionEasing(0.4, 0.0, 0.8, 1.0); } }

        // KeySplines live in [0,1].
        public bool IsValidKeySpline { get { return In01(X1) && In01(Y1) && In01(X2) && In01(Y2); } }

        public bool Equals(MotionEasing other) { return X1 == other.X1 && Y1 == other.Y1 && X2 == other.X2 && Y2 == other.Y2; }
        public override bool Equals(object obj) { return obj is MotionEasing && Equals((MotionEasing)obj); }
        public override int GetHashCode() { return (X1, Y1, X2, Y2).GetHashCode(); }
        public override string ToString() { return "(" + X1 + "," + Y1 + "," + X2 + "," + Y2 + ")"; }

        static bool In01(double v) { return v >= 0.0 && v <= 1.0; }
    }

    /// <summary>One keyframe of a scalar animation track: value of the property at TimeMs.</summary>
    public readonly struct MotionKeyframe
    {
        /// <summary>
        /// TimeMs is an offset from the start of the track, not a gap from the previous frame;
        /// every track here lists its frames in rising time order.
        /// </summary>
        public MotionKeyframe(double timeMs, double value, MotionEasing easing)
        {
            TimeMs = timeMs; Value = value; Easing = easing;
        }

        public double TimeMs { get; }
        public double Value { get; }
        public MotionEasing Easing { get; }
    }

    /// <summary>
    /// Single authoritative motion table. Pure data: durations, distances and keyframe tracks.
    /// </summary>
    public static class MotionSpec
    {
        // ---- durations, ms (clock steps) ----
        public const int HoverLiftMs = 140;
        /// <summary>
        /// Negative because screen Y grows downward, so -2 lifts the element.
        /// </summary>
        public const double HoverLiftY = -2; // DIP
        public const double ShadowDepthRest = 6;
        public const double ShadowDepthHover = 8;
        public const int PressTotalMs = 260;
        public const int CardEnterMs = 280;
        public const int TileWiggleMs = 240;
        /// <summary>
        /// MotionPolicy reads this both as ArmingDelay and as the Arming duration in both modes, so
        /// changing it changes the hold time everywhere.
        /// </summary>
        public const int ArmingMs = 800; // hold to save
        public const int SuccessMs = 1200; // success ceiling
        /// <summary>
        /// ConfettiFromY to ConfettiToY is 76 DIP of travel, and a fade starting at 800 ms lies 400
        /// ms before the 1200 ms SuccessMs ceiling.
        /// </summary>
        public const int ConfettiCount = 6;
        public const double ConfettiFromY = -12; // DIP
        public const double ConfettiToY = 64; // DIP
        public const double ConfettiMaxRotation = 35;
        public const int ConfettiFadeStartMs = 800;
        public const int ToastEnterMs = 180;
        public const int ToastExitMs = 140;
        public const double ToastOffsetX = 16; // DIP
        /// <summary>
        /// Ten seconds; QuickUndo.DefaultWindow and MotionPolicy's UndoRing duration both read this
        /// value.
        /// </summary>
        public const int UndoRingMs = 10000;
        public const int ToggleMs = 160;
        public const double ToggleTravel = 28; // DIP
        public const int ThinkingCycleMs = 1800;
        public const int ThinkingMaxCycles = 3;
        public const int PageMs = 220;
        public const double PageOffsetX = 8; // DIP
        public const int TrailDemoMs = 2400;
        public const int TrailDemoPauseMs = 1200;
        public const int TrailDemoMaxParticles = 12;
        public const int TrailDemoParticleFadeMs = 600;
        public const int TrailDemoMaxCycles = 2;
        public const int TrailDemoStaticShapes = 5;
        public const int ErrorMs = 160;

        // Every keyframe track by name.
        public static IEnumerable<KeyValuePair<string, IReadOnlyList<MotionKeyframe>>> AllKeyframeLists()
        {
            // Lazy iterator: the pairs are built on each enumeration but refer to the same static
            // arrays every time; the eleven names match the field names, and every keyframe track
            // declared below is listed.
            yield return Pair("PressDown", PressDown);
            yield return Pair("PressRelease", PressRelease);
            yield return Pair("CardEnterScale", CardEnterScale);
            yield return Pair("CardEnterOpacity", CardEnterOpacity);
            yield return Pair("TileWiggleRotation", TileWiggleRotation);
            yield return Pair("TileWiggleY", TileWiggleY);
            yield return Pair("ReadyPulse", ReadyPulse);
            yield return Pair("SuccessMascotY", SuccessMascotY);
            yield return Pair("ThinkingY", ThinkingY);
            yield return Pair("ThinkingRotation", ThinkingRotation);
            yield return Pair("BreatheScale", BreatheScale);
        }

        static KeyValuePair<string, IReadOnlyList<MotionKeyframe>> Pair(
            string name, IReadOnlyList<MotionKeyframe> frames)
        {
            return new KeyValuePair<string, IReadOnlyList<MotionKeyframe>>(name, frames);
        }

        // ---- keyframe tracks ----
        // Press: Down 1→0.96 over 80ms; Release 0.96→1.02@180ms, →1.0@260ms.
        public static readonly IReadOnlyList<MotionKeyframe> PressDown =
            new[] { new MotionKeyframe(80, 0.96, MotionEasing.Exit) };
        /// <summary>
        /// Like PressDown, this track has no frame at 0, so its starting value is not held in the
        /// data; its last frame at 260 ms equals PressTotalMs.
        /// </summary>
        public static readonly IReadOnlyList<MotionKeyframe> PressRelease = new[]
        {
            new MotionKeyframe(180, 1.02, MotionEasing.Enter),
            new MotionKeyframe(260, 1.0, MotionEasing.Standard)
        };

        // Card enter: 280ms scale 0.96→1.015@200 →1, opacity 0→1 in 120ms.
        public static readonly IReadOnlyList<MotionKeyframe> CardEnterScale = new[]
        {
            new MotionKeyframe(0, 0.96, MotionEasing.Linear),
            new MotionKeyframe(200, 1.015, MotionEasing.Enter),
            new MotionKeyframe(280, 1.0, MotionEasing.Standard)
        };
        /// <summary>
        /// Opacity finishes at 120 ms while the scale track runs to 280 ms (CardEnterMs), so the
        /// card is fully opaque before its scale settles.
        /// </summary>
        public static readonly IReadOnlyList<MotionKeyframe> CardEnterOpacity = new[]
        {
            new MotionKeyframe(0, 0.0, MotionEasing.Linear),
            new MotionKeyframe(120, 1.0, MotionEasing.Enter)
        };

        // Tile wiggle 240ms in-out: angle -1.5° then 1°, Y -2 then -1, at rest by 240ms.
        public static readonly IReadOnlyList<MotionKeyframe> TileWiggleRotation = new[]
        {
            new MotionKeyframe(70, -1.5, MotionEasing.InOut),
            new MotionKeyframe(150, 1.0, MotionEasing.InOut),
            new MotionKeyframe(240, 0.0, MotionEasing.InOut)
        };
        /// <summary>
        /// Uses the same 70/150/240 ms times as TileWiggleRotation so both tracks peak together;
        /// the last frame matches TileWiggleMs.
        /// </summary>
        public static readonly IReadOnlyList<MotionKeyframe> TileWiggleY = new[]
        {
            new MotionKeyframe(70, -2.0, MotionEasing.InOut),
            new MotionKeyframe(150, -1.0, MotionEasing.InOut),
            new MotionKeyframe(240, 0.0, MotionEasing.InOut)
        };

        // Ready cursor pulse: scale up to 1.02 at 110ms, back to 1.0 at 260ms.
        public static readonly IReadOnlyList<MotionKeyframe> ReadyPulse = new[]
        {
            new MotionKeyframe(110, 1.02, MotionEasing.Enter),
            new MotionKeyframe(260, 1.0, MotionEasing.Standard)
        };

        // Success mascot: Y -10 at 180ms, back to 0 at 400ms.
        public static readonly IReadOnlyList<MotionKeyframe> SuccessMascotY = new[]
        {
            new MotionKeyframe(180, -10, MotionEasing.Enter),
            new MotionKeyframe(400, 0, MotionEasing.Enter)
        };

        // Thinking loop: Y 0↔-3, rotation ±2°, breathe 1.0↔1.015, over an 1800ms mirrored Loop.
        public static readonly IReadOnlyList<MotionKeyframe> ThinkingY = new[]
        {
            new MotionKeyframe(0, 0, MotionEasing.Linear),
            new MotionKeyframe(900, -3, MotionEasing.Loop),
            new MotionKeyframe(1800, 0, MotionEasing.Loop)
        };
        /// <summary>
        /// Starts and ends at -2 so the 1800 ms cycle repeats without a jump; ThinkingY (0) and
        /// BreatheScale (1.0) also end where they start.
        /// </summary>
        public static readonly IReadOnlyList<MotionKeyframe> ThinkingRotation = new[]
        {
            new MotionKeyframe(0, -2, MotionEasing.Linear),
            new MotionKeyframe(900, 2, MotionEasing.Loop),
            new MotionKeyframe(1800, -2, MotionEasing.Loop)
        };
        /// <summary>
        /// The frame at 0 uses Linear easing, as in every track here that starts at time 0.
        /// </summary>
        public static readonly IReadOnlyList<MotionKeyframe> BreatheScale = new[]
        {
            new MotionKeyframe(0, 1.0, MotionEasing.Linear),
            new MotionKeyframe(900, 1.015, MotionEasing.Loop),
            new MotionKeyframe(1800, 1.0, MotionEasing.Loop)
        };
    }
}

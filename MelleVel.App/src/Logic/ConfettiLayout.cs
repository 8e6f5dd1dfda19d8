using System;
using System.Collections.Generic;

namespace MelleVel.App.Logic
{
    /// <summary>One confetti piece's whole life: where it starts, where it settles, and how it turns.</summary>
    public readonly struct ConfettiPiece
    {
        public ConfettiPiece(ConfettiShape shape, double centerX, double centerY, double size,
            double endRotation)
        {
            Shape = shape;
            CenterX = centerX;
            CenterY = centerY;
            Size = size;
            EndRotation = endRotation;
        }

        public ConfettiShape Shape { get; }
        public double CenterX { get; }
        public double CenterY { get; }
        public double Size { get; }
        public double EndRotation { get; }
    }

    /// <summary>
    /// A widget-free rectangle, separate from WPF's Rect, so the tests never start an application.
    /// </summary>
    public readonly struct LayoutRect
    {
        public LayoutRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }

        public bool Intersects(LayoutRect other)
        {
            return X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
        }
    }

    /// <summary>
    /// Where the confetti lands, computed instead of eyeballed: beside the mascot rather than on
    /// its face, spread out, and varied enough not to look stamped out.
    ///
    /// The numbers are a fraction of the mascot rather than pixels, because the stage scales down
    /// on a small screen and the confetti has to fall across the same part of the model at any
    /// size, or it would read as larger relative to the mascot exactly when there is less room.
    /// </summary>
    public static class ConfettiLayout
    {
        /// <summary>The size each piece gets unless the caller asks for another.</summary>
        public const double DefaultPieceSize = 20.0;

        /// <summary>Any fixed seed, because a celebration that differs run to run reads as a bug.</summary>
        public const int DefaultSeed = 20260919;

        /// <summary>
        /// The mascot's face, as a fraction of its box, for the confetti to be kept clear of.
        /// </summary>
        public static LayoutRect FaceOf(LayoutRect mascot)
        {
            return new LayoutRect(
                mascot.X + mascot.Width * 0.26,
                mascot.Y + mascot.Height * 0.28,
                mascot.Width * 0.48,
                mascot.Height * 0.46);
        }

        /// <summary>
        /// Six pieces, three down each side of the mascot, each one nudged by a little jitter and
        /// given its own turn, alternating in direction. The seed is explicit and defaults to a
        /// fixed value, because a celebration that lays its confetti out differently every run
        /// reads as a bug rather than as variety.
        /// </summary>
        public static IReadOnlyList<ConfettiPiece> Around(LayoutRect mascot,
            double pieceSize = DefaultPieceSize, int seed = DefaultSeed)
        {
            if (mascot.Width <= 0 || mascot.Height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(mascot));
            }

            if (pieceSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pieceSize));
            }

            var pieces = new List<ConfettiPiece>(MotionSpec.ConfettiCount);
            // Setting the low bit keeps the state nonzero, because xorshift never leaves zero,
            // which would otherwise give identical pieces.
            uint state = unchecked((uint)seed | 1u);
            // Jitter is 3% of the width, capped at 6: a 100-wide mascot gets ±3, and anything 200
            // wide or more gets ±6.
            double jitter = Math.Min(6.0, mascot.Width * 0.03);
            for (int slot = 0; slot < MotionSpec.ConfettiCount; slot++)
            {
                // Three random draws per piece in a fixed order; adding or reordering a draw moves
                // every later piece for the same seed.
                double cx = mascot.X + Anchors[slot, 0] * mascot.Width + (Next(ref state) * 2.0 - 1.0) * jitter;
                double cy = mascot.Y + Anchors[slot, 1] * mascot.Height + (Next(ref state) * 2.0 - 1.0) * jitter;
                // Each turn is 15 to 35 degrees; even slots turn one way and odd slots the other.
                double turn = 15.0 + Next(ref state) * 20.0;
                double endRotation = (slot % 2 == 0 ? 1.0 : -1.0) * turn;
                // The slot index becomes the shape, so ConfettiShape needs six values, numbered 0
                // to 5.
                pieces.Add(new ConfettiPiece((ConfettiShape)slot, cx, cy, pieceSize, endRotation));
            }

            return pieces;
        }

        /// <summary>
        /// Xorshift, so what a user sees and what the unit tests check are the same arrangement
        /// and not merely statistically alike.
        /// </summary>
        private static double Next(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // The low 24 bits give a value in [0, 1) that never reaches 1.
            return (state & 0xFFFFFF) / 16777216.0;
        }

        /// <summary>
        /// Where each piece sits as a fraction of the mascot box: three down the left side, then
        /// three down the right.
        /// </summary>
        private static readonly double[,] Anchors = new double[,]
        {
            { 0.06, 0.12 }, { -0.06, 0.44 }, { 0.04, 0.76 },
            { 0.93, 0.10 }, { 1.05, 0.46 }, { 0.95, 0.78 },
        };
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using MelleVel.Core.Settings;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// The ways the visible part of a cursor can be scaled, and the snapping that keeps them all
    /// that one way and nothing in between. Snapping lives here rather than in the window, so that
    /// the value being stored, the label under the slider and the rendering already on the cursor
    /// all follow from one question instead of three answers that agree only by luck.
    /// </summary>
    public static class ArtScaleChoice
    {
        /// <summary>The one set the settings file is kept to.</summary>
        public static IReadOnlyList<double> Presets { get { return AppSettings.ArtScalePresets; } }

        /// <summary>
        /// The scale for a value that may have been written by hand or by an older version: valid
        /// ones are left alone, everything else becomes 100%.
        /// </summary>
        public static double ValidOrDefault(double scale)
        {
            // Out-of-set values fall back to 1.0 rather than to the nearest preset, so a
            // hand-edited file never lands on a size nobody picked.
            return AppSettings.IsValidArtScale(scale) ? scale : AppSettings.DefaultArtScale;
        }

        /// <summary>
        /// The slider snaps to steps of 5%: 75, 80 or 85, never 78. Rounding to the nearest 5%
        /// and keeping it between 50% and 100% makes pulling it past either end harmless.
        /// </summary>
        public static double FromPercent(double percent)
        {
            if (double.IsNaN(percent) || double.IsInfinity(percent))
            {
                return AppSettings.DefaultArtScale;
            }

            // Math.Round's default rounds midpoints to even, so 77.5 becomes 75 and 82.5 becomes
            // 80. 78 becomes 80, and 42 becomes 40, which is then clamped to 50, giving 0.5.
            double rounded = Math.Round(percent / 5.0) * 5.0;
            double clamped = Math.Max(50.0, Math.Min(100.0, rounded));
            return clamped / 100.0;
        }

        /// <summary>The selectable scale closest to <paramref name="scale"/>, for a displayed detent.</summary>
        public static double Nearest(double scale)
        {
            // An invalid value snaps to 100% rather than to the closest preset.
            if (!AppSettings.IsValidArtScale(scale))
            {
                return AppSettings.DefaultArtScale;
            }

            double best = 1.0;
            double bestDistance = double.MaxValue;
            foreach (double preset in Presets)
            {
                double distance = Math.Abs(preset - scale);
                // The comparison is strict, so where two presets are equally close the earlier one
                // in the list wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = preset;
                }
            }

            return best;
        }

        /// <summary>How a scale reads under the slider, for someone who will never see a decimal.</summary>
        public static string Label(double scale)
        {
            // Away from zero, so 0.875 reads as 88%, not the banker's 88 or 87 depending on the
            // digit.
            double percent = Math.Round(scale * 100.0, MidpointRounding.AwayFromZero);
            return percent.ToString("0", CultureInfo.InvariantCulture) + "%";
        }
    }
}

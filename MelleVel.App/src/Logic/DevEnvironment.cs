using System;
using System.Globalization;
using System.Security;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Development-only environment switches, read once at startup and then treated as plain
    /// constants.
    ///
    /// Everything but the data root is only read when <c>MELLEVEL_DEV=1</c> is set, which is
    /// what <see cref="IsDevMode"/> reports.
    ///
    /// <c>MELLEVEL_DATA_ROOT</c> points the whole data layer at a scratch folder, so the
    /// screenshot and smoke-test runs never read or write the real install.
    /// </summary>
    public sealed class DevEnvironment
    {
        public const string DevVariable = "MELLEVEL_DEV";
        public const string DataRootVariable = "MELLEVEL_DATA_ROOT";
        public const string ScreenshotViewVariable = "MELLEVEL_SCREENSHOT_VIEW";
        public const string ReducedMotionVariable = "MELLEVEL_REDUCED_MOTION";
        public const string ScreenshotScaleVariable = "MELLEVEL_SCREENSHOT_SCALE";
        public const string TextScaleVariable = "MELLEVEL_TEXT_SCALE";
        public const string TestLinkLagVariable = "MELLEVEL_TEST_LINK_LAG_MS";

        /// <summary>
        /// The longest wait the dev-only latency simulation will add to one connection. A larger
        /// value is held to this cap.
        /// </summary>
        public const int MaxTestLinkLagMs = 5000;

        /// <summary>
        /// A window smaller than this is unusable on any real screen, so a smaller value is a
        /// typo rather than a request for a tiny window.
        /// </summary>
        public const double MinScreenshotScale = 0.5;

        /// <summary>
        /// The largest scale accepted. Anything beyond this is more likely a mis-typed zero.
        /// </summary>
        public const double MaxScreenshotScale = 4.0;

        private DevEnvironment(bool isDevMode, string dataRoot, ScreenshotView screenshotView,
            bool forceReducedMotion, double? screenshotScale, double? textScale, int testLinkLagMs)
        {
            IsDevMode = isDevMode;
            DataRoot = dataRoot;
            ScreenshotView = screenshotView;
            ForceReducedMotion = forceReducedMotion;
            ScreenshotScale = screenshotScale;
            TextScaleFactor = textScale;
            TestLinkLagMs = testLinkLagMs;
        }

        public bool IsDevMode { get; }

        /// <summary>The scratch store to mount, or null for the normal per-user location.</summary>
        public string DataRoot { get; }

        /// <summary>
        /// Which screen to open instead of the library, so a screenshot can be composed from
        /// nothing rather than having to be clicked through on every run.
        /// </summary>
        public ScreenshotView ScreenshotView { get; }

        /// <summary>
        /// Whether motion is reduced regardless of the system setting, for steady captures.
        /// </summary>
        public bool ForceReducedMotion { get; }

        /// <summary>
        /// The scale to keep the window at for a capture. Null where the normal area decides the
        /// size. Dev-only, like the rest of what these switches control.
        /// </summary>
        public double? ScreenshotScale { get; }

        /// <summary>
        /// A text scale to apply, parsed by <see cref="Logic.TextScale"/>; null where none was
        /// asked for.
        /// </summary>
        public double? TextScaleFactor { get; }

        /// <summary>
        /// How long the app waits, in milliseconds, before a request leaves, so timing-dependent
        /// behaviour can be exercised on demand. Zero outside dev mode.
        /// </summary>
        public int TestLinkLagMs { get; }

        /// <exception cref="ArgumentNullException"/>
        public static DevEnvironment Read(Func<string, string> getVariable, Func<string, string> expand)
        {
            if (getVariable == null)
            {
                throw new ArgumentNullException(nameof(getVariable));
            }

            if (expand == null)
            {
                throw new ArgumentNullException(nameof(expand));
            }

            // Only an exact "1", after trimming, turns dev mode on; "true" or "yes" do not.
            bool dev = string.Equals((getVariable(DevVariable) ?? "").Trim(), "1", StringComparison.Ordinal);

            var dataRoot = getVariable(DataRootVariable);
            // The data root is read even outside dev mode. Blank text means no scratch root, and
            // anything else is trimmed and environment-expanded.
            dataRoot = string.IsNullOrWhiteSpace(dataRoot) ? null : expand(dataRoot.Trim());

            var view = ScreenshotView.Main;
            var reducedMotion = false;
            double? scale = null;
            double? textScale = null;
            var lagMs = 0;
            if (dev)
            {
                var requested = (getVariable(ScreenshotViewVariable) ?? "").Trim();
                // An unknown or empty view name falls back to the main screen rather than failing.
                if (string.Equals(requested, "about", StringComparison.OrdinalIgnoreCase))
                {
                    view = ScreenshotView.About;
                }
                else if (string.Equals(requested, "restore-default", StringComparison.OrdinalIgnoreCase))
                {
                    view = ScreenshotView.RestoreDefaultConfirmation;
                }
                else if (string.Equals(requested, "gallery", StringComparison.OrdinalIgnoreCase))
                {
                    view = ScreenshotView.Gallery;
                }

                reducedMotion = string.Equals((getVariable(ReducedMotionVariable) ?? "").Trim(), "1", StringComparison.Ordinal);
                scale = ParseScale(getVariable(ScreenshotScaleVariable));
                textScale = TextScale.Parse(getVariable(TextScaleVariable));
                lagMs = ParseLagMs(getVariable(TestLinkLagVariable));
            }

            return new DevEnvironment(dev, dataRoot, view, reducedMotion, scale, textScale, lagMs);
        }

        /// <summary>
        /// A number, or a percentage, within range; anything else is no request at all rather than
        /// a guess.
        ///
        /// The bare number is the same thing as the percentage without the sign, so a shell
        /// without a percent to spare can still ask. Parsed as one of those two rather than
        /// guessed from the magnitude.
        /// </summary>
        internal static double? ParseScale(string text)
        {
            // A comma becomes a dot, so "1,5" reads as 1.5 whatever the culture.
            var trimmed = (text ?? "").Trim().Replace(',', '.');
            if (trimmed.Length == 0)
            {
                return null;
            }

            var percent = trimmed.EndsWith("%", StringComparison.Ordinal);
            if (percent)
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            }

            // AllowDecimalPoint alone rejects signs, exponents and spaces inside, so "-1" and
            // "1e0" are no request at all. "150%" gives 1.5, and a bare "150" is 150, which is out
            // of range.
            if (!double.TryParse(trimmed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            if (percent)
            {
                value /= 100.0;
            }

            // NaN fails a plain bounds check too, but spelling it out keeps that reading local.
            return double.IsNaN(value) || value < MinScreenshotScale || value > MaxScreenshotScale ? (double?)null : value;
        }

        /// <summary>
        /// Milliseconds, capped at <see cref="MaxTestLinkLagMs"/>; anything that is not a plain
        /// whole number is no lag at all.
        /// </summary>
        internal static int ParseLagMs(string text)
        {
            var trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return 0;
            }

            // NumberStyles.None accepts digits only, so a sign, a decimal point or digit grouping
            // gives no lag. A number too large for int fails the parse and also gives zero rather
            // than the cap.
            if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
            {
                return 0;
            }

            return ms > MaxTestLinkLagMs ? MaxTestLinkLagMs : ms;
        }

        public static DevEnvironment FromProcess()
        {
            return Read(SafeGet, Environment.ExpandEnvironmentVariables);
        }

        /// <summary>
        /// A process not allowed to read its environment behaves as though no variable were set.
        /// </summary>
        internal static string SafeGet(string name)
        {
            try
            {
                return Environment.GetEnvironmentVariable(name);
            }
            catch (SecurityException)
            {
                return null;
            }
        }
    }
}

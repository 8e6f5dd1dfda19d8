namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using MelleVel.Core.Links;
    using MelleVel.Core.Scheme;
    using MelleVel.Core.Trails;

    /// <summary>
    /// Capture-only inputs for the Home screenshot scenes.
    /// </summary>
    /// <remarks>
    /// These variables never change a mode preference, journal, registry value
    /// or local setting. The WPF shell uses them only while producing the
    /// fixed screenshot scenes.
    /// </remarks>
    public sealed class HomeScreenshotOptions
    {
        /// <summary>Optional grown-ups page for an automated screenshot session.</summary>
        public const string PageVariable = "MELLEVEL_SCREENSHOT_PAGE";

        /// <summary>
        /// Optional repair scene:
        /// <c>none</c>, <c>ours</c>, <c>replaced</c>, <c>interrupted</c>,
        /// or <c>missing</c>.
        /// </summary>
        public const string StateVariable = "MELLEVEL_SCREENSHOT_STATE";

        /// <summary>Optional capture-only trail: <c>on</c>, <c>paused</c>, <c>off</c>, <c>blocked</c>, <c>policy</c>, or <c>newer</c>.</summary>
        public const string TrailVariable = "MELLEVEL_SCREENSHOT_TRAIL";

        /// <summary>Optional capture scene: <c>1</c> draws the empty library.</summary>
        public const string EmptyVariable = "MELLEVEL_SCREENSHOT_EMPTY";

        /// <summary>Optional route scene: <c>1</c> turns on the walk capture.</summary>
        public const string WalkVariable = "MELLEVEL_SCREENSHOT_WALK";

        /// <summary>Optional contrast scene: <c>1</c> forces the Windows high-contrast branch.</summary>
        public const string HighContrastVariable = "MELLEVEL_SCREENSHOT_HC";

        /// <summary>
        /// Case-insensitive, so "Library" and "library" pick the same page; an unknown name leaves
        /// Page null.
        /// </summary>
        private static readonly Dictionary<string, GrownUpsPage> Pages =
            new Dictionary<string, GrownUpsPage>(StringComparer.OrdinalIgnoreCase)
            {
                ["library"] = GrownUpsPage.Library,
                ["item"] = GrownUpsPage.Item,
                ["preferences"] = GrownUpsPage.Preferences,
                ["trails"] = GrownUpsPage.Trails,
                ["reset"] = GrownUpsPage.ResetWarning,
                ["privacy"] = GrownUpsPage.Privacy,
                ["about"] = GrownUpsPage.About,
                ["limits"] = GrownUpsPage.Limits,
                ["language"] = GrownUpsPage.Language
            };

        private HomeScreenshotOptions()
        {
        }

        public static HomeScreenshotOptions None { get; } = new HomeScreenshotOptions();

        public GrownUpsPage? Page { get; private set; }

        /// <summary>The status the Home card should show, when capturing a repair scene.</summary>
        public SchemeStatus SimulatedStatus { get; private set; }

        /// <summary>
        /// The trail the trail capture scenes show, or null to read the
        /// live state as before.
        /// </summary>
        public TrailUiState SimulatedTrail { get; private set; }

        /// <summary>True draws the empty library for a capture.</summary>
        public bool EmptyLibrary { get; private set; }

        /// <summary>True turns on the walk capture.</summary>
        public bool Walk { get; private set; }

        /// <summary>True forces the high-contrast presentation branch for app captures.</summary>
        public bool HighContrast { get; private set; }

        /// <summary>
        /// Reads the capture overrides. A missing or invalid value means the
        /// original live Home page.
        /// </summary>
        public static HomeScreenshotOptions Read(Func<string, string> getVariable)
        {
            if (getVariable == null)
            {
                throw new ArgumentNullException(nameof(getVariable));
            }

            var options = new HomeScreenshotOptions();
            // Get always returns a non-null trimmed string, which the lookup and both parsers rely
            // on.
            string page = Get(getVariable, PageVariable);
            if (Pages.TryGetValue(page, out GrownUpsPage result))
            {
                options.Page = result;
            }

            options.SimulatedStatus = ParseState(Get(getVariable, StateVariable));
            options.SimulatedTrail = ParseTrail(Get(getVariable, TrailVariable));
            // Only the exact text "1" turns a scene on; "true" or "yes" leave it off.
            options.EmptyLibrary = string.Equals(
                Get(getVariable, EmptyVariable),
                "1",
                StringComparison.Ordinal);
            options.Walk = string.Equals(
                Get(getVariable, WalkVariable),
                "1",
                StringComparison.Ordinal);
            options.HighContrast = string.Equals(
                Get(getVariable, HighContrastVariable),
                "1",
                StringComparison.Ordinal);

            return options;
        }

        internal static SchemeStatus ParseState(string value)
        {
            if (value.Length == 0)
            {
                return null;
            }

            string root = value;
            long pairId = 0;
            // A value such as "replaced:7" splits into the root "replaced" and pair id 7; without
            // a colon the id stays 0.
            int separator = value.IndexOf(':');
            if (separator >= 0)
            {
                root = value.Substring(0, separator);
                // NumberStyles.None accepts digits only, so a sign, spaces or a zero id after the
                // colon reject the whole value.
                if (!long.TryParse(
                        value.Substring(separator + 1),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out pairId)
                    || pairId <= 0)
                {
                    return null;
                }
            }

            switch (root.ToLowerInvariant())
            {
                // None and interrupted ignore any pair id that passed the check above.
                case "none":
                    return new SchemeStatus
                    {
                        State = SchemeState.NotApplied,
                        CanRestorePrevious = false
                    };

                case "interrupted":
                    return new SchemeStatus
                    {
                        State = SchemeState.Interrupted,
                        CanRestorePrevious = true
                    };

                case "ours":
                    // These scenes need a pair id, so a bare "ours", "replaced" or "missing" gives
                    // no simulated status.
                    if (pairId <= 0)
                    {
                        return null;
                    }

                    return Status(SchemeState.Ours, pairId, true, true);

                case "replaced":
                    if (pairId <= 0)
                    {
                        return null;
                    }

                    // Replaced: neither role is ours but the files exist.
                    return Status(SchemeState.Replaced, pairId, false, true);

                case "missing":
                    if (pairId <= 0)
                    {
                        return null;
                    }

                    // Missing: both roles are ours but their files are gone, which StatusCard
                    // shows as FilesMissing.
                    return Status(SchemeState.FilesMissing, pairId, true, false);

                default:
                    return null;
            }
        }

        internal static TrailUiState ParseTrail(string value)
        {
            switch (value.ToLowerInvariant())
            {
                case "on":
                    // A fixed preset id and name so on and paused captures always show the same
                    // trail.
                    return TrailUiState.Running(
                        "1", "Sparkles", false, TrailPauseReason.None);

                case "paused":
                    return TrailUiState.Running(
                        "1", "Sparkles", true, TrailPauseReason.User);

                case "off":
                    return TrailUiState.Off;

                case "blocked":
                    return TrailUiState.NotAllowed;

                case "policy":
                    return TrailUiState.NotAllowedByPolicy;

                case "newer":
                    return TrailUiState.NotInThisVersion;

                // An empty or unknown value gives null, and the live trail state is read instead.
                default:
                    return null;
            }
        }

        private static SchemeStatus Status(
            SchemeState state,
            long id,
            bool ours,
            bool fileExists)
        {
            // Both roles carry the same pair id, so the card's arrow and hand rows point at one
            // pair.
            var roles = new[]
            {
                new RoleStatus
                {
                    Role = CursorRole.Arrow,
                    IsOurs = ours,
                    FileExists = fileExists,
                    PairId = id
                },
                new RoleStatus
                {
                    Role = CursorRole.Hand,
                    IsOurs = ours,
                    FileExists = fileExists,
                    PairId = id
                }
            };

            return new SchemeStatus
            {
                State = state,
                Roles = roles,
                CanRestorePrevious = true
            };
        }

        private static string Get(Func<string, string> getVariable, string name)
        {
            return (getVariable(name) ?? string.Empty).Trim();
        }
    }
}

namespace MelleVel.App.Logic
{
    using System;
    using MelleVel.Core.Trails;

    /// <summary>
    /// What the Home trail card and its switch are showing right now.
    /// </summary>
    /// <remarks>
    /// Home has one row for trails: a status line and a switch. When the
    /// trail cannot be switched on here, the row says why: not allowed
    /// (by the child's choice or by policy) or not in this version.
    /// </remarks>
    public sealed class TrailSwitchState
    {
        public static TrailSwitchState From(TrailUiState state, bool trailsAllowed, UiStrings s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // A null state is read as not in this version, so the switch shows disabled rather
            // than failing.
            TrailUiState current = state ?? TrailUiState.NotInThisVersion;
            if (current.IsOn)
            {
                // Persisted names are sanitized, but this is still UI input.
                string name = DisplayText.Clean(current.PresetName, 60);
                // An empty name leaves no trailing space after the status words.
                string nameSuffix = name.Length == 0 ? string.Empty : " " + name;
                string help;
                string statusText;
                if (current.IsPaused)
                {
                    string reason = s.PauseReasonText(current.PauseReason);
                    help = reason + nameSuffix;
                    // While paused the reason stands in for the short name on the status line.
                    statusText = reason;
                }
                else
                {
                    help = s.KidsTrailOn + nameSuffix;
                    statusText = KidsCopy.ShortName(name);
                }

                return new TrailSwitchState(
                    current.IsPaused ? TrailCardKind.Paused : TrailCardKind.On,
                    TrailAvailability.Available,
                    true,
                    true,
                    help,
                    statusText,
                    current.PresetId,
                    name.Length == 0 ? null : name,
                    false);
            }

            TrailAvailability availability = current.Availability;
            // The caller's allow flag only turns Available into NotAllowed; it never enables a
            // state the trail itself reports as unavailable.
            if (availability == TrailAvailability.Available && !trailsAllowed)
            {
                availability = TrailAvailability.NotAllowed;
            }

            switch (availability)
            {
                case TrailAvailability.Available:
                    // Off keeps the switch enabled but gives no status text, so HasStatusText
                    // stays false.
                    return new TrailSwitchState(
                        TrailCardKind.Off,
                        availability,
                        false,
                        true,
                        s.KidsToastTrailOff,
                        string.Empty,
                        null,
                        null,
                        false);
                case TrailAvailability.NotAllowed:
                    return new TrailSwitchState(
                        TrailCardKind.NotAllowed,
                        availability,
                        false,
                        false,
                        current.IsPolicyLocked
                            ? s.HomeTrailPolicyLocked
                            : s.KidsTrailBlocked,
                        string.Empty,
                        null,
                        null,
                        current.IsPolicyLocked);
                default:
                    // Any other availability is shown as not in this version, which is what makes
                    // ShowsClock true.
                    return new TrailSwitchState(
                        TrailCardKind.NotAvailable,
                        TrailAvailability.NotInThisVersion,
                        false,
                        false,
                        s.KidsTrailComingLater,
                        string.Empty,
                        null,
                        null,
                        false);
            }
        }

        private TrailSwitchState(
            TrailCardKind kind,
            TrailAvailability availability,
            bool isOn,
            bool isEnabled,
            string help,
            string statusText,
            string presetId,
            string presetName,
            bool policyLocked)
        {
            this.Kind = kind;
            this.Availability = availability;
            this.IsOn = isOn;
            this.IsEnabled = isEnabled;
            this.Help = help;
            this.StatusText = statusText;
            this.PresetId = presetId;
            this.PresetName = presetName;
            this.IsPolicyLocked = policyLocked;
        }

        public TrailCardKind Kind { get; }

        public TrailAvailability Availability { get; }

        public bool IsOn { get; }

        /// <summary>
        /// False when the switch cannot be used: trails are not allowed
        /// here or not in this version.
        /// </summary>
        public bool IsEnabled { get; }

        /// <summary>
        /// True while the trail is on but paused.
        /// </summary>
        public bool IsPaused
        {
            get { return this.Kind == TrailCardKind.Paused; }
        }

        /// <summary>
        /// True when the switch is disabled because this version cannot
        /// show the trail.
        /// </summary>
        public bool ShowsClock
        {
            get
            {
                return !this.IsEnabled &&
                    this.Availability == TrailAvailability.NotInThisVersion;
            }
        }

        /// <summary>
        /// Every disabled state draws the help line; ShowsClock narrows that to the
        /// not-in-this-version case.
        /// </summary>
        public bool ShowsInfo
        {
            get { return !this.IsEnabled; }
        }

        /// <summary>
        /// The card's help line: the full status with the trail's name
        /// while on, otherwise what the switch does or why it cannot be
        /// used. <see cref="TrailSwitchState.ShowsInfo"/> says whether
        /// to draw it.
        /// </summary>
        public string Help { get; }

        /// <summary>
        /// The short status line under the row while on: the trail's
        /// short name, or the pause reason.
        ///
        /// Off gets no text at all.
        /// </summary>
        public string StatusText { get; }

        /// <summary>
        /// Whether the status line has anything to say.
        /// </summary>
        public bool HasStatusText
        {
            get { return this.StatusText.Length > 0; }
        }

        /// <summary>
        /// The remembered trail while on; null otherwise.
        /// </summary>
        public string PresetId { get; }

        public string PresetName { get; }

        /// <summary>True when a policy keeps trails off.</summary>
        public bool IsPolicyLocked { get; }
    }
}

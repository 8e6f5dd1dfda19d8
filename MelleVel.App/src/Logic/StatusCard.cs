namespace MelleVel.App.Logic
{
    using System;
    using MelleVel.Core.Links;
    using MelleVel.Core.Scheme;

    /// <summary>
    /// What Home shows for the state of the system right now.
    /// </summary>
    /// <remarks>
    /// Which state to show is worked out in
    /// <see cref="StatusPresenter.Present"/>. This class only decides
    /// when the card appears and which button goes with it.
    /// </remarks>
    public sealed class StatusCard
    {
        /// <summary>
        /// <paramref name="status"/> may be null while the first read
        /// is still running; then nothing is shown.
        /// </summary>
        public static StatusCard From(
            SchemeStatus status,
            bool elevated,
            UiStrings s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // Elevation is checked before the status, so an elevated run shows its own card even
            // while the first read is still pending.
            if (elevated)
            {
                return new StatusCard(
                    StatusCardKind.Elevated,
                    BannerAction.None,
                    string.Empty,
                    s.ElevatedTitle,
                    s.ElevatedDetail,
                    null,
                    null);
            }

            if (status == null)
            {
                return Empty;
            }

            Banner banner = StatusPresenter.Present(status, s);
            // PartiallyReplaced shares the Replaced card; only FilesMissing has its own.
            switch (status.State)
            {
                case SchemeState.PartiallyReplaced:
                case SchemeState.Replaced:
                case SchemeState.FilesMissing:
                    return new StatusCard(
                        status.State == SchemeState.FilesMissing
                            ? StatusCardKind.FilesMissing
                            : StatusCardKind.Replaced,
                        banner.Action,
                        banner.HasAction ? s.HomeUseMine : string.Empty,
                        banner.Title,
                        banner.Detail,
                        JournaledPair(status, CursorRole.Arrow),
                        JournaledPair(status, CursorRole.Hand));

                case SchemeState.Interrupted:
                    // Interrupted always offers RestorePrevious here, whatever action the
                    // presenter's banner carries; only its title and detail are reused.
                    return new StatusCard(
                        StatusCardKind.Interrupted,
                        BannerAction.RestorePrevious,
                        s.HomeFixIt,
                        banner.Title,
                        banner.Detail,
                        null,
                        null);

                // Every other state, including None and Ours, hides the card.
                default:
                    return Empty;
            }
        }

        public static StatusCard Empty { get; } = new StatusCard(
            StatusCardKind.None,
            BannerAction.None,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            null);

        private StatusCard(
            StatusCardKind kind,
            BannerAction action,
            string buttonText,
            string title,
            string detail,
            long? arrowPairId,
            long? handPairId)
        {
            this.Kind = kind;
            this.Action = action;
            this.ButtonText = buttonText;
            this.Title = title;
            this.Detail = detail;
            this.YourArrowPairId = arrowPairId;
            this.YourHandPairId = handPairId;
        }

        /// <summary>
        /// The physical kind of status. Other copy labels may be shared, but
        /// the headline and repair action need this distinction.
        /// </summary>
        public StatusCardKind Kind { get; }

        /// <summary>
        /// Mirrors the WPF card's Collapsed/Visible property.
        /// </summary>
        public bool IsVisible
        {
            get { return this.Kind != StatusCardKind.None; }
        }

        /// <summary>
        /// The one button the card offers, which always lives inside the card
        /// itself.
        /// </summary>
        public BannerAction Action { get; }

        public bool HasAction
        {
            get { return this.Action != BannerAction.None; }
        }

        /// <summary>
        /// The action's button label, or empty when there is no button.
        /// </summary>
        public string ButtonText { get; }

        /// <summary>
        /// Replaced and FilesMissing get the "Now:" / "Yours:" rows; Interrupted
        /// does not.
        /// </summary>
        public bool ShowsNowAndYours
        {
            get
            {
                return this.Kind == StatusCardKind.Replaced ||
                    this.Kind == StatusCardKind.FilesMissing;
            }
        }

        public string Title { get; }

        public string Detail { get; }

        /// <summary>
        /// The arrow pair recorded for a Replaced or FilesMissing card: the
        /// pair the Library must be able to show and restore. Absent on a
        /// non-positive id.
        /// </summary>
        public long? YourArrowPairId { get; }

        public long? YourHandPairId { get; }

        private static long? JournaledPair(SchemeStatus status, CursorRole role)
        {
            // The first role entry with a positive pair id wins; null entries and ids of zero or
            // below are skipped.
            foreach (RoleStatus r in status.Roles)
            {
                if (r != null && r.Role == role && r.PairId.HasValue && r.PairId.Value > 0)
                {
                    return r.PairId.Value;
                }
            }

            return null;
        }
    }
}

using System;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation
{
    /// <summary>
    /// A card with calm words for a problem state: a newer version is needed, the app is
    /// offline, or something went wrong (optionally right after a change, offering a restore).
    /// </summary>
    internal sealed class ProblemCardViewModel : ObservableObject
    {
        public ProblemCardViewModel(UiStrings strings, ProblemKind kind, string details,
            Action reload, Action restore, Action close)
        {
            S = strings ?? throw new ArgumentNullException(nameof(strings));
            Kind = kind;
            Details = details ?? "";
            // Primary and close are required, while restore may be null; a null restore leaves its
            // command permanently disabled.
            PrimaryCommand = new RelayCommand(reload ?? throw new ArgumentNullException(nameof(reload)));
            RestoreCommand = new RelayCommand(() => restore?.Invoke(), () => restore != null);
            CloseCommand = new RelayCommand(close ?? throw new ArgumentNullException(nameof(close)));
            // Restore shows only when an action was given and the kind is ErrorAfterChange; a
            // plain error never shows it, even when a restore is passed.
            ShowRestore = restore != null && kind == ProblemKind.ErrorAfterChange;
        }

        public UiStrings S { get; }

        public ProblemKind Kind { get; }

        public bool IsNewerVersion => Kind == ProblemKind.NewerVersion;
        public bool IsOffline => Kind == ProblemKind.Offline;
        /// <summary>
        /// Both error kinds share the error title, label and pose; only ShowRestore tells them
        /// apart.
        /// </summary>
        public bool IsError => Kind == ProblemKind.Error || Kind == ProblemKind.ErrorAfterChange;

        public string Title => IsNewerVersion ? S.KidsUpdateNeeded
            : IsOffline ? S.KidsOffline
            : S.KidsError;

        public string PrimaryLabel => IsNewerVersion ? S.KidsUpdate
            : IsOffline ? S.KidsMyCursors
            : S.KidsRetry;

        /// <summary>
        /// Both error kinds show no glyph on the primary button.
        /// </summary>
        public KidsGlyph PrimaryGlyph => IsNewerVersion ? KidsGlyph.Download
            : IsOffline ? KidsGlyph.Library
            : KidsGlyph.None;

        /// <summary>
        /// Every kind other than offline, including NewerVersion, uses the error pose.
        /// </summary>
        public MascotPose Pose => IsOffline ? MascotPose.SleepingOffline : MascotPose.OopsError;

        /// <summary>The technical details of the problem (empty when none were given).</summary>
        public string Details { get; }

        public bool ShowRestore { get; }

        public RelayCommand PrimaryCommand { get; }
        public RelayCommand RestoreCommand { get; }
        public RelayCommand CloseCommand { get; }
    }
}

/*
 * Builds the string sequence shown on each pair-card screen so it can be word-counted with
 * KidsCopy.CountWords. Most screens pass straight through to KidsCopy, so both classes count
 * identical arrays. Loading, DoneLingering, TrailBlocked, ErrorAfterChange and ToastApplied are
 * built here, and ToastText maps a toast kind to its single line.
 */
namespace MelleVel.App.Logic
{
    /// <summary>
    /// The pair card's screens, counted the same way <see cref="KidsCopy"/> counts
    /// every other small-box screen.
    /// </summary>
    /// <remarks>
    /// <see cref="KidsCopy.CountWords(string[])"/> is the one rule; these
    /// sequences go through it.
    /// </remarks>
    public static class LinkCardCopy
    {
        /// <summary>
        /// Asks the confirm question with yes and no but no pair name, since Confirmation's second
        /// entry is the shortened name.
        /// </summary>
        public static string[] Loading(UiStrings s)
        {
            return new[] { s.KidsConfirmQuestion, s.KidsYes, s.KidsNo };
        }

        public static string[] Confirmation(UiStrings s, string pairName)
        {
            return KidsCopy.Confirmation(s, pairName);
        }

        public static string[] Done(UiStrings s)
        {
            return KidsCopy.Done(s);
        }

        /// <summary>Done without the countdown.</summary>
        public static string[] DoneLingering(UiStrings s)
        {
            // KidsCopy.Done also holds the literal "10", which counts as a visible word, so this
            // array counts one word fewer.
            return new[] { s.KidsDone, s.KidsUndo, s.KidsClose };
        }

        public static string[] TrailConfirmation(UiStrings s, string trailName)
        {
            return KidsCopy.TrailConfirmation(s, trailName);
        }

        public static string[] TrailBlocked(UiStrings s, string trailName, string reason)
        {
            // The trail name is cut by ShortName to two words plus an ellipsis, while reason goes
            // in whole; a null or blank reason adds no words because CountWords skips such
            // entries.
            return new[]
            {
                s.KidsTrailQuestion,
                KidsCopy.ShortName(trailName),
                reason,
                s.KidsClose
            };
        }

        public static string[] NewerVersion(UiStrings s)
        {
            return KidsCopy.NewerVersion(s);
        }

        public static string[] Offline(UiStrings s)
        {
            return KidsCopy.Offline(s);
        }

        public static string[] Error(UiStrings s)
        {
            return KidsCopy.Error(s);
        }

        /// <summary>
        /// Unlike Error, the extra back-to-normal entry adds its words to this screen's count.
        /// </summary>
        public static string[] ErrorAfterChange(UiStrings s)
        {
            // No countdown word, and a way back to normal.
            return new[] { s.KidsError, s.KidsRetry, s.KidsBackToNormal, s.KidsClose };
        }

        public static string[] ToastRestored(UiStrings s)
        {
            return KidsCopy.ToastRestored(s);
        }

        public static string[] ToastTrailOff(UiStrings s)
        {
            return KidsCopy.ToastTrailOff(s);
        }

        /// <summary>
        /// Has no KidsCopy counterpart, so it is built here in the same text-then-undo shape as the
        /// other toasts.
        /// </summary>
        public static string[] ToastApplied(UiStrings s)
        {
            return new[] { s.KidsToastApplied, s.KidsUndo };
        }

        public static string[] ToastRemoved(UiStrings s)
        {
            return KidsCopy.ToastRemoved(s);
        }

        public static string ToastText(UiStrings s, ToastKind kind)
        {
            switch (kind)
            {
                case ToastKind.TrailOff:
                    return s.KidsToastTrailOff;
                case ToastKind.Applied:
                    return s.KidsToastApplied;
                case ToastKind.Removed:
                    return s.KidsToastRemoved;
                case ToastKind.Added:
                    return s.KidsToastAdded;
                case ToastKind.AddFailed:
                    return s.KidsToastAddFailed;
                case ToastKind.ApplyFailed:
                    return s.KidsToastApplyFailed;
                // Any kind not named above gets the restored text.
                default:
                    return s.KidsToastRestored;
            }
        }
    }
}

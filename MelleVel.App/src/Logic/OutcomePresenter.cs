/*
 * Turns the results of apply, restore and fetch operations, and unexpected exceptions, into
 * message content: tone, title, body, details, and whether a retry makes sense. Each method checks
 * its arguments and maps the result status to strings from UiStrings. Free-text messages go
 * through Details, which drops blank text and cleans and caps the rest at MaxDetailsLength.
 * ForApply returns null for a successful apply, so callers show nothing then.
 */
using System;
using System.Linq;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Logic
{
    public static class OutcomePresenter
    {
        /// <summary>
        /// Upper bound passed to DisplayText.CleanMultiline for every details text, including the
        /// report built from failed verification checks.
        /// </summary>
        internal const int MaxDetailsLength = 2000;

        public static MessageContent ForApply(ApplyResult result, UiStrings s)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (s == null) throw new ArgumentNullException(nameof(s));
            string details = Details(result.Message);
            switch (result.Status)
            {
                // A successful apply has no message; every other status is an error, and only
                // VerificationFailed and RegistryError mark a retry as sensible.
                case ApplyStatus.Applied: return null;
                case ApplyStatus.InvalidRequest: return new MessageContent(Tone.Error, s.ApplyFailedTitle, s.ApplyInvalid, details, false);
                case ApplyStatus.SourceError: return new MessageContent(Tone.Error, s.ApplyFailedTitle, s.ApplySourceError, details, false);
                case ApplyStatus.VerificationFailed:
                    return new MessageContent(Tone.Error, s.ApplyFailedTitle, s.ApplyVerificationFailed,
                        VerificationDetails(result) ?? details, retrySensible: true);
                case ApplyStatus.StorageError: return new MessageContent(Tone.Error, s.ApplyFailedTitle, s.ApplyStorageError, details, false);
                case ApplyStatus.RegistryError: return new MessageContent(Tone.Error, s.ApplyIncompleteTitle, s.ApplyRegistryError, details, retrySensible: true);
                default: return new MessageContent(Tone.Error, s.UnexpectedErrorTitle, s.UnexpectedErrorBody, details, false);
            }
        }

        public static MessageContent ForRestorePrevious(RestoreResult result, UiStrings s)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (s == null) throw new ArgumentNullException(nameof(s));
            string details = Details(result.Message);
            switch (result.Status)
            {
                case RestoreStatus.Restored:
                    return new MessageContent(Tone.Success, s.RestoreDoneTitle, s.RestoreDoneBody, null, false);
                // The registry moved, so this says "done" too; the detail still names what failed.
                case RestoreStatus.PartiallyRestored:
                    return new MessageContent(Tone.Success, s.RestoreDoneTitle, s.RestorePartialBody, details, false);
                case RestoreStatus.NothingToRestore:
                    return new MessageContent(Tone.Info, s.RestoreNothingTitle, s.RestoreNothingBody, details, false);
                default:
                    return new MessageContent(Tone.Error, s.RestoreFailedTitle, s.RestoreFailedBody, details, false);
            }
        }

        public static MessageContent ForRestoreDefault(RestoreResult result, UiStrings s)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Unlike ForRestorePrevious, a success here carries no details even when
            // result.Message is set.
            if (!result.Succeeded)
                return new MessageContent(Tone.Error, s.RestoreFailedTitle, s.RestoreFailedBody, Details(result.Message), false);
            // Every successful restore reads the same here.
            return new MessageContent(Tone.Success, s.RestoreDefaultDoneTitle, s.RestoreDefaultDoneBody, null, false);
        }

        public static MessageContent ForFetchFailure(PairAcquireResult result, UiStrings s)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (s == null) throw new ArgumentNullException(nameof(s));
            return new MessageContent(Tone.Error, s.FetchErrorTitle,
                FetchFailureText(result.ApiStatus, result.DownloadStatus, s), Details(result.Message), false);
        }

        /// <summary>
        /// Null for every origin other than the two library cases, so by default callers get no
        /// notice.
        /// </summary>
        public static string FetchNotice(PairOrigin origin, UiStrings s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            switch (origin)
            {
                case PairOrigin.LibraryOffline: return s.NoticeOffline;
                case PairOrigin.LibraryRemovedOnline: return s.NoticeRemovedOnline;
                default: return null;
            }
        }

        // A bug, not an expected API/storage outcome: fixed title and body, the exception only
        // in the details.
        public static MessageContent ForException(Exception exception, UiStrings s)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Example: an InvalidOperationException with message "x" yields the details
            // "InvalidOperationException: x"; no stack trace is included.
            return new MessageContent(Tone.Error, s.UnexpectedErrorTitle, s.UnexpectedErrorBody,
                Details(exception.GetType().Name + ": " + exception.Message), false);
        }

        static string VerificationDetails(ApplyResult result)
        {
            // Keeps failed, non-null checks in their original order, at most six of them, each
            // rendered on one line.
            var lines = result.Checks
                .Where(delegate(FileCheckReport c) { return c != null && !c.Passed; })
                .Take(6)
                .Select(delegate(FileCheckReport c)
                {
                    // Example: RequestedSize 32, ExpectedFrame 32 and hotspot (4,4), with a file
                    // loaded at 48 px and hotspot (6,6), gives a line ending "@32: expected 32px
                    // hotspot (4,4), got 48px hotspot (6,6)".
                    string actual = c.Actual.Loaded
                        ? c.Actual.Width + "px hotspot (" + c.Actual.HotspotX + "," + c.Actual.HotspotY + ")"
                        : "not loaded: " + c.Actual.Error;
                    return c.Role + " @" + c.RequestedSize + ": expected " + c.ExpectedFrame +
                           "px hotspot (" + c.ExpectedHotspotX + "," + c.ExpectedHotspotY + "), got " + actual;
                })
                .ToList();
            if (lines.Count == 0) return null;
            // The result message comes first and the check lines follow, all joined with newlines
            // before the same cleaning and cap apply.
            return Details(result.Message + "\n" + string.Join("\n", lines));
        }

        static string Details(string text)
        {
            // Null, empty or whitespace-only text becomes null, so the message gets no details
            // rather than a blank one.
            return string.IsNullOrWhiteSpace(text) ? null : DisplayText.CleanMultiline(text, MaxDetailsLength);
        }

        /// <summary>
        /// The API status wins: each of the six listed API statuses picks its text whatever
        /// downloadStatus is. Only other API statuses consult the download status, and anything
        /// still unmatched, including a null downloadStatus, reads as damaged.
        /// </summary>
        internal static string FetchFailureText(ApiStatus apiStatus, PairDownloadStatus? downloadStatus, UiStrings s)
        {
            switch (apiStatus)
            {
                case ApiStatus.NotFound: return s.FetchNotFound;
                case ApiStatus.Invalid: return s.FetchInvalid;
                case ApiStatus.RateLimited: return s.FetchRateLimited;
                case ApiStatus.Unavailable: return s.FetchUnavailable;
                case ApiStatus.Offline: return s.FetchOffline;
                case ApiStatus.ProtocolError:
                    return s.FetchDamaged;
            }
            if (downloadStatus.HasValue)
            {
                switch (downloadStatus.GetValueOrDefault())
                {
                    // A download network error shares the offline text with ApiStatus.Offline.
                    case PairDownloadStatus.NetworkError: return s.FetchOffline;
                    case PairDownloadStatus.StorageError: return s.FetchStorage;
                }
            }
            return s.FetchDamaged;
        }
    }
}

/*
 * Holds every piece of interface text for one UI language and picks the right set for a requested
 * language. Two complete sets, English and Ukrainian, are built once as static instances from
 * object initializers. Any other language is built on first request by
 * UiTranslationCatalog.CreateStrings, which is given the English set, and the result is cached.
 * Most texts are plain properties fixed when the set is created. A later group is computed on each
 * read by passing an English and a Ukrainian literal, with the instance's Language, to
 * UiTranslationCatalog.Text. Two helpers apply invariant-culture string.Format and choose singular
 * or plural count texts from arithmetic rules keyed by language code.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// The class is sealed and every plain text setter is private, so within this class only the
    /// two static factory methods assign those properties. Code outside the assembly obtains
    /// instances through For, because the constructor is internal.
    /// </summary>
    public sealed class UiStrings
    {
        /// <summary>
        /// Static fields initialize in textual order, so the English set exists before the
        /// Ukrainian set and before OtherInstances. For later passes this same English instance to
        /// the catalog whenever it builds a set for another language.
        /// </summary>
        private static readonly UiStrings EnglishInstance = CreateEnglish();
        /// <summary>
        /// Built once during type initialization. For returns this same object for every Ukrainian
        /// request, so all callers share one instance and its texts.
        /// </summary>
        private static readonly UiStrings UkrainianInstance = CreateUkrainian();
        /// <summary>
        /// Cache for every language except English and Ukrainian, keyed by the UiLanguage value.
        /// Several threads can call For at once. Under a race, GetOrAdd may run the factory more
        /// than once for one key, but only one result is stored and every caller gets that stored
        /// result.
        /// </summary>
        private static readonly ConcurrentDictionary<UiLanguage, UiStrings> OtherInstances =
            new ConcurrentDictionary<UiLanguage, UiStrings>();

        /// <summary>
        /// The three count categories that PluralCategoryOf can return. PairCount maps them to
        /// LibraryCountOneFormat, LibraryCountFewFormat or LibraryCountManyFormat, in that order.
        /// </summary>
        internal enum PluralCategory
        {
            One,
            /// <summary>
            /// Returned only by the branches for ru, uk, sr, hr, be, pl, cs, sk, sl, ar, lt, lv and
            /// ro. Every other branch goes straight from One to Many.
            /// </summary>
            Few,
            Many
        }

        /// <summary>
        /// Plain texts start as empty strings rather than null. A property that a factory
        /// initializer does not assign therefore reads as "" instead of failing when it is bound or
        /// formatted.
        /// </summary>
        public string AppName { get; private set; } = "";
        public string AppTagline { get; private set; } = "";
        public string OpenSite { get; private set; } = "";
        public string AboutButton { get; private set; } = "";
        public string LanguageButtonHint { get; private set; } = "";
        public string LanguageSystem { get; private set; } = "";
        public string LanguageEnglish { get; private set; } = "";
        public string LanguageUkrainian { get; private set; } = "";

        /// <summary>
        /// Texts whose names end in Format are composite format strings meant for Format. Callers
        /// must pass at least as many arguments as the highest placeholder needs, or string.Format
        /// throws FormatException. For example, StatusMixedPairsFormat needs two values: {0} for
        /// the arrow name and {1} for the hand name.
        /// </summary>
        public string StatusNotAppliedTitle { get; private set; } = "";
        public string StatusNotAppliedDetail { get; private set; } = "";
        public string StatusAppliedFormat { get; private set; } = "";
        public string StatusAppliedDetail { get; private set; } = "";
        /// <summary>
        /// The arrow-only and hand-only texts each take one argument, the pair name, which appears
        /// before the bracketed role note in both languages.
        /// </summary>
        public string StatusArrowOnlyFormat { get; private set; } = "";
        public string StatusHandOnlyFormat { get; private set; } = "";
        public string StatusMixedPairsFormat { get; private set; } = "";
        public string StatusUnknownPair { get; private set; } = "";
        public string StatusReplacedTitle { get; private set; } = "";
        public string StatusPartiallyReplacedTitle { get; private set; } = "";
        public string StatusReplacedDetail { get; private set; } = "";
        public string StatusFilesMissingTitle { get; private set; } = "";
        public string StatusFilesMissingDetail { get; private set; } = "";
        public string StatusInterruptedTitle { get; private set; } = "";
        public string StatusInterruptedDetail { get; private set; } = "";
        public string ActionApplyAgain { get; private set; } = "";
        public string ActionRestorePrevious { get; private set; } = "";
        public string ActionRestoreDefault { get; private set; } = "";
        public string ElevatedTitle { get; private set; } = "";
        public string ElevatedDetail { get; private set; } = "";
        public string DevBadgeFormat { get; private set; } = "";
        /// <summary>
        /// Takes one argument, the version text, which Format inserts unchanged if it is already a
        /// string.
        /// </summary>
        public string UpdateAvailableFormat { get; private set; } = "";
        public string UpdateAvailableDetail { get; private set; } = "";
        public string UpdateUnsupportedTitle { get; private set; } = "";
        public string UpdateUnsupportedDetail { get; private set; } = "";
        public string UpdateDownload { get; private set; } = "";
        public string Dismiss { get; private set; } = "";

        /// <summary>
        /// The three LibraryCount texts below are chosen by PairCount. Each one holds {0}, which
        /// receives the count itself, so the number and the noun stay together in a single
        /// translatable string.
        /// </summary>
        public string LibraryTitle { get; private set; } = "";
        public string LibraryHint { get; private set; } = "";
        public string LibraryCountOneFormat { get; private set; } = "";
        public string LibraryCountFewFormat { get; private set; } = "";
        public string LibraryCountManyFormat { get; private set; } = "";
        public string LibraryEmptyTitle { get; private set; } = "";
        public string LibraryEmptyBody { get; private set; } = "";
        public string LibraryBrowse { get; private set; } = "";
        public string LibraryProblems { get; private set; } = "";
        public string BadgeApplied { get; private set; } = "";
        public string BadgeOffline { get; private set; } = "";
        public string BadgeOfflineHint { get; private set; } = "";
        public string DetailsPlaceholder { get; private set; } = "";
        public string RoleArrow { get; private set; } = "";
        public string RoleHand { get; private set; } = "";
        public string RoleArrowHint { get; private set; } = "";
        public string RoleHandHint { get; private set; } = "";
        public string SizeLabel { get; private set; } = "";
        public string SizeHint { get; private set; } = "";
        public string ApplyPair { get; private set; } = "";
        public string ApplyArrowOnly { get; private set; } = "";
        public string ApplyHandOnly { get; private set; } = "";
        public string OpenOnSite { get; private set; } = "";
        public string RemoveFromLibrary { get; private set; } = "";
        /// <summary>
        /// Takes one argument, the pair name. In the Ukrainian set the placeholder sits inside «»
        /// quotes, and in the English set inside curly quotes, so callers pass the bare name.
        /// </summary>
        public string RemoveTitleFormat { get; private set; } = "";
        public string RemoveBody { get; private set; } = "";
        public string RemoveAppliedNote { get; private set; } = "";
        public string RemoveButton { get; private set; } = "";
        public string RemoveFailed { get; private set; } = "";
        public string Cancel { get; private set; } = "";
        public string Close { get; private set; } = "";
        public string Ok { get; private set; } = "";
        public string TechnicalDetails { get; private set; } = "";
        /// <summary>
        /// {0} follows a literal # sign in both languages, so the argument is shown as a number
        /// after that sign.
        /// </summary>
        public string BusyFetchingFormat { get; private set; } = "";
        public string BusyApplying { get; private set; } = "";
        public string BusyRestoring { get; private set; } = "";
        public string BusyRemoving { get; private set; } = "";
        public string BusyLoading { get; private set; } = "";
        public string ConfirmWindowTitle { get; private set; } = "";
        public string ConfirmHeading { get; private set; } = "";
        /// <summary>
        /// Takes one argument, the collection name. The surrounding wording differs by language,
        /// but the placeholder index is the same.
        /// </summary>
        public string ConfirmCollectionFormat { get; private set; } = "";
        public string ConfirmChangesBoth { get; private set; } = "";
        public string ConfirmChangesArrow { get; private set; } = "";
        public string ConfirmChangesHand { get; private set; } = "";
        public string ConfirmUnchanged { get; private set; } = "";
        public string ActualSize { get; private set; } = "";
        public string OnLightBackground { get; private set; } = "";
        public string OnDarkBackground { get; private set; } = "";
        public string HotspotHint { get; private set; } = "";
        public string ConfirmLimits { get; private set; } = "";
        public string ConfirmApply { get; private set; } = "";
        public string NoticeOffline { get; private set; } = "";
        public string NoticeRemovedOnline { get; private set; } = "";
        public string FetchErrorTitle { get; private set; } = "";
        public string FetchNotFound { get; private set; } = "";
        public string FetchOffline { get; private set; } = "";
        public string FetchRateLimited { get; private set; } = "";
        public string FetchUnavailable { get; private set; } = "";
        public string FetchInvalid { get; private set; } = "";
        public string FetchDamaged { get; private set; } = "";
        public string FetchStorage { get; private set; } = "";
        public string MissingArrow { get; private set; } = "";
        public string MissingHand { get; private set; } = "";
        public string NothingToApply { get; private set; } = "";
        public string ApplyFailedTitle { get; private set; } = "";
        public string ApplyIncompleteTitle { get; private set; } = "";
        public string ApplyInvalid { get; private set; } = "";
        public string ApplySourceError { get; private set; } = "";
        public string ApplyVerificationFailed { get; private set; } = "";
        public string ApplyStorageError { get; private set; } = "";
        public string ApplyRegistryError { get; private set; } = "";
        public string UnexpectedErrorTitle { get; private set; } = "";
        public string UnexpectedErrorBody { get; private set; } = "";
        public string RestoreDoneTitle { get; private set; } = "";
        public string RestoreDoneBody { get; private set; } = "";
        public string RestorePartialBody { get; private set; } = "";
        public string RestoreNothingTitle { get; private set; } = "";
        public string RestoreNothingBody { get; private set; } = "";
        public string RestoreFailedTitle { get; private set; } = "";
        public string RestoreFailedBody { get; private set; } = "";
        public string RestoreDefaultConfirmTitle { get; private set; } = "";
        public string RestoreDefaultConfirmBody { get; private set; } = "";
        public string RestoreDefaultConfirmButton { get; private set; } = "";
        public string RestoreDefaultDoneTitle { get; private set; } = "";
        public string RestoreDefaultDoneBody { get; private set; } = "";
        public string AboutWindowTitle { get; private set; } = "";
        /// <summary>
        /// Takes one argument. With Format it is rendered under the invariant culture, so a version
        /// object formats the same way in every UI language.
        /// </summary>
        public string AboutVersionFormat { get; private set; } = "";
        public string AboutWhatChanges { get; private set; } = "";
        public string AboutLimitScope { get; private set; } = "";
        public string AboutLimitWhereNot { get; private set; } = "";
        public string AboutLimitThemes { get; private set; } = "";
        public string AboutLimitPrivacy { get; private set; } = "";
        public string AboutUndoTitle { get; private set; } = "";
        public string AboutUndoBody { get; private set; } = "";
        public string AboutDataTitle { get; private set; } = "";
        public string AboutDataBody { get; private set; } = "";
        public string AboutOpenFolder { get; private set; } = "";
        public string AboutPublisher { get; private set; } = "";
        public string AlreadyRunningTitle { get; private set; } = "";
        public string AlreadyRunningBody { get; private set; } = "";
        public string StartupErrorTitle { get; private set; } = "";
        /// <summary>
        /// Takes one argument, which is placed after the colon in both languages. It is usually a
        /// path or a reason text, passed through Format like the other format texts.
        /// </summary>
        public string StartupDataRootFormat { get; private set; } = "";

        /// <summary>
        /// Only stores the language. All plain text properties stay "" until an object initializer
        /// fills them. The computed texts further down use this language on every read.
        /// </summary>
        internal UiStrings(UiLanguage language)
        {
            Language = language;
        }

        /// <summary>
        /// Read-only after construction. PairCount uses it to pick plural rules and Localize passes
        /// it to the catalog, so an instance's computed texts and counts follow the language it was
        /// built for.
        /// </summary>
        public UiLanguage Language { get; }

        /// <summary>
        /// Returns the shared static set for Ukrainian and English. Any other value, including one
        /// outside the named enum members, reaches the default case and gets a cached,
        /// catalog-built set. Repeated calls with the same language return the same object, so
        /// comparing results by reference is stable.
        /// </summary>
        public static UiStrings For(UiLanguage language)
        {
            switch (language)
            {
                case UiLanguage.Ukrainian:
                    return UkrainianInstance;
                case UiLanguage.English:
                    return EnglishInstance;
                default:
                    // The factory runs only when no entry exists yet for this language. It
                    // receives the language as selected and the static English set as a second
                    // argument.
                    return OtherInstances.GetOrAdd(
                        language,
                        selected => UiTranslationCatalog.CreateStrings(selected, EnglishInstance));
            }
        }

        /// <summary>
        /// Uses the invariant culture so that numbers in the arguments format the same way in every
        /// UI language, whatever the thread's current culture. For example, a double 1.5 renders as
        /// "1.5" even where the system uses a decimal comma. A null format, or a placeholder index
        /// beyond the supplied arguments, makes string.Format throw.
        /// </summary>
        public string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Turns a count into its library label. The plural category for this instance's language
        /// picks one of three format texts, and the count is then placed into {0}. For a Ukrainian
        /// instance: 22 gives mod10 2 and mod100 22, so Few and "22 пари". 11 gives mod10 1 but
        /// mod100 11, so Many and "11 пар". 21 gives One and "21 пара". In English, 1 gives "1
        /// pair" and 0 gives "0 pairs".
        /// </summary>
        public string PairCount(int count)
        {
            string format;
            // The category comes from this instance's Language, not from the thread culture. An
            // English set used on a Ukrainian system therefore still follows the English rule.
            switch (PluralCategoryOf(Language, count))
            {
                case PluralCategory.One:
                    format = LibraryCountOneFormat;
                    break;
                case PluralCategory.Few:
                    format = LibraryCountFewFormat;
                    break;
                // The default case covers Many and any category value other than One and Few, so
                // the Many text is the fallback.
                default:
                    format = LibraryCountManyFormat;
                    break;
            }
            // The original count is formatted, not its absolute value. A negative count therefore
            // keeps its minus sign, even though its category was chosen from Math.Abs.
            return Format(format, count);
        }

        /// <summary>
        /// Maps a count to One, Few or Many for the language code that UiLanguages.Code returns.
        /// Codes are matched by exact, case-sensitive string equality against lowercase two-letter
        /// literals. Any code not listed, null included, reaches the final rule, where only 1 is
        /// One. Each branch uses only the absolute value and its last one or two decimal digits.
        /// </summary>
        internal static PluralCategory PluralCategoryOf(UiLanguage language, int count)
        {
            // Drops the sign so that -1 and 1 fall in the same category. Math.Abs throws
            // OverflowException for int.MinValue, which has no positive int counterpart.
            var value = Math.Abs(count);
            var code = UiLanguages.Code(language);
            // These hold the last digit and the last two digits of the absolute value. For 112,
            // mod10 is 2 and mod100 is 12, which lets the rules tell 2 from 12 from 112.
            var mod10 = value % 10;
            var mod100 = value % 100;

            // A last digit of 1 is One unless the last two digits are 11. A last digit of 2 to 4
            // is Few unless the last two digits are 12 to 14. Everything else, including 0, is
            // Many. Traces: 21 gives One, 111 gives Many, 3 gives Few, 13 gives Many, 24 gives Few
            // and 25 gives Many.
            if (code == "ru" || code == "uk" || code == "sr" || code == "hr" || code == "be")
            {
                if (mod10 == 1 && mod100 != 11) return PluralCategory.One;
                if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // Works like the branch above, except that only exactly 1 is One. 21 has last digit 1
            // but is not 1, and 1 is not in the range 2 to 4, so it is Many. 22 is Few, 12 is Many
            // and 0 is Many.
            if (code == "pl")
            {
                if (value == 1) return PluralCategory.One;
                if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // Uses the whole value, not its digits. 1 is One, 2, 3 and 4 are Few, and everything
            // else is Many. So 22 and 102 are Many here, while the two branches above make them
            // Few.
            if (code == "cs" || code == "sk")
            {
                if (value == 1) return PluralCategory.One;
                if (value >= 2 && value <= 4) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // Looks only at the last two digits. 1 and 101 are both One, 2 to 4 and 102 to 104 are
            // Few, and 0, 5 and 11 are Many.
            if (code == "sl")
            {
                if (mod100 == 1) return PluralCategory.One;
                if (mod100 == 2 || mod100 == 3 || mod100 == 4) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // 1 is One. 2 is Few, as is any value whose last two digits are 3 to 10, such as 7 or
            // 105. 0, 11, 99 and 100 are Many, because mod100 of 100 is 0.
            if (code == "ar")
            {
                if (value == 1) return PluralCategory.One;
                if (value == 2 || (mod100 >= 3 && mod100 <= 10)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // A last digit of 1 is One, and a last digit of 2 to 9 is Few, both only when the last
            // two digits fall outside 11 to 19. The rest is Many. Traces: 21 gives One, 11 gives
            // Many, 22 gives Few, 15 gives Many, and 10 and 0 give Many because their last digit
            // is 0.
            if (code == "lt")
            {
                if (mod10 == 1 && (mod100 < 11 || mod100 > 19)) return PluralCategory.One;
                if (mod10 >= 2 && (mod100 < 11 || mod100 > 19)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // Here Few covers 0 and the teens. 1 and 21 are One. 11 is Few rather than One. 0, 11
            // to 19 and 111 are Few. 2, 10 and 25 are Many.
            if (code == "lv")
            {
                if (mod10 == 1 && mod100 != 11) return PluralCategory.One;
                if (value == 0 || (mod100 >= 11 && mod100 <= 19)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // Only exactly 1 is One. 0, and any value whose last two digits are 1 to 19, is Few,
            // so 2, 19 and 101 are Few. 20, 100 and 120 are Many, because their last two digits
            // are 20, 0 and 20.
            if (code == "ro")
            {
                if (value == 1) return PluralCategory.One;
                if (value == 0 || (mod100 >= 1 && mod100 <= 19)) return PluralCategory.Few;
                return PluralCategory.Many;
            }
            // 0 and 1 both take the One text. All other counts take Many, and Few is never
            // returned for these two codes.
            if (code == "fr" || code == "pt")
            {
                return value == 0 || value == 1 ? PluralCategory.One : PluralCategory.Many;
            }
            // 1 is One and every other count, 0 included, is Many. For these codes the Few text is
            // never selected.
            if (code == "ja" || code == "zh" || code == "ko" || code == "th" || code == "vi" ||
                code == "id" || code == "ms")
            {
                return value == 1 ? PluralCategory.One : PluralCategory.Many;
            }
            // 1 is One and every other count is Many. So an English set shows the Many text for 0,
            // giving "0 pairs".
            if (code == "en" || code == "de" || code == "es" || code == "it" || code == "nl" ||
                code == "sv" || code == "no" || code == "da" || code == "fi")
            {
                return value == 1 ? PluralCategory.One : PluralCategory.Many;
            }
            // Fallback for codes not listed above, including an unmatched or null code: 1 is One
            // and everything else is Many.
            return value == 1 ? PluralCategory.One : PluralCategory.Many;
        }

        /// <summary>
        /// Single entry point for the computed texts below. It forwards this instance's Language
        /// and both fixed literals to UiTranslationCatalog.Text and returns that result unchanged.
        /// Nothing is cached in this class, so every property read repeats the lookup.
        /// </summary>
        internal string Localize(string english, string ukrainian)
        {
            return UiTranslationCatalog.Text(Language, english, ukrainian);
        }

        /// <summary>
        /// Builds the English set with an object initializer. Each listed property is set once
        /// here, and the private setters stop callers from changing it later. A property added to
        /// the class but not listed here reads as "" in English. LibraryCountFewFormat and
        /// LibraryCountManyFormat hold the same text, because the English plural branch returns
        /// only One or Many.
        /// </summary>
        static UiStrings CreateEnglish()
        {
            // The only braces in these literals are the numbered placeholders; string.Format would
            // need any literal brace to be doubled. The language names are written in their own
            // languages, so the language menu shows "English" and "Українська" in both sets.
            return new UiStrings(UiLanguage.English)
            {
                AppName = "MelleVel",
                AppTagline = "Your pointer-gallery.example pointers in Windows",
                OpenSite = "Open pointer-gallery.example",
                AboutButton = "About & limits",
                LanguageButtonHint = "Interface language",
                LanguageSystem = "Same as Windows",
                LanguageEnglish = "English",
                LanguageUkrainian = "Українська",

                StatusNotAppliedTitle = "Your Windows pointers are unchanged",
                StatusNotAppliedDetail = "Pick a pair from your library, or click “Apply in Windows” on pointer-gallery.example.",
                StatusAppliedFormat = "Applied: {0}",
                StatusAppliedDetail = "Your new pointers stay until you change them. Nothing runs in the background while the trail is off.",
                StatusArrowOnlyFormat = "{0} (arrow only)",
                StatusHandOnlyFormat = "{0} (hand only)",
                StatusMixedPairsFormat = "{0} (arrow) and {1} (hand)",
                StatusUnknownPair = "a pointer-gallery.example pair",
                StatusReplacedTitle = "Windows or another app replaced your cursors",
                StatusPartiallyReplacedTitle = "Windows or another app replaced some of your cursors",
                StatusReplacedDetail = "This happens after a theme change or when the pointer size or colour is changed in Settings.",
                StatusFilesMissingTitle = "Some cursor files are missing",
                StatusFilesMissingDetail = "Windows shows its standard pointer instead. Apply the pair again to fix it.",
                StatusInterruptedTitle = "The last change did not finish",
                StatusInterruptedDetail = "Return your previous scheme to get back to a clean state.",
                ActionApplyAgain = "Apply again",
                ActionRestorePrevious = "Return my previous scheme",
                ActionRestoreDefault = "Restore Windows default cursors",
                ElevatedTitle = "MelleVel is running as administrator",
                ElevatedDetail = "Changes could go to the administrator account instead of yours. Close the app and start it normally.",
                DevBadgeFormat = "Development: {0}",
                UpdateAvailableFormat = "MelleVel {0} is available",
                UpdateAvailableDetail = "Download it from pointer-gallery.example. Your library and pointers stay as they are.",
                UpdateUnsupportedTitle = "This version of MelleVel is out of date",
                UpdateUnsupportedDetail = "Please install the latest version from pointer-gallery.example.",
                UpdateDownload = "Get the new version",
                Dismiss = "Hide",

                LibraryTitle = "Your library",
                LibraryHint = "Works offline. Pairs you apply from pointer-gallery.example are saved here.",
                LibraryCountOneFormat = "{0} pair",
                LibraryCountFewFormat = "{0} pairs",
                LibraryCountManyFormat = "{0} pairs",
                LibraryEmptyTitle = "Your library is empty",
                LibraryEmptyBody = "Find a pair you like on pointer-gallery.example and click “Apply in Windows”. It will show up here and keep working offline.",
                LibraryBrowse = "Browse pointer-gallery.example",
                LibraryProblems = "Some saved items could not be read and were skipped.",
                BadgeApplied = "Applied",
                BadgeOffline = "Library only",
                BadgeOfflineHint = "This pair is no longer on pointer-gallery.example. Your saved copy keeps working.",
                DetailsPlaceholder = "Select a pair to see it here.",
                RoleArrow = "Arrow",
                RoleHand = "Hand",
                RoleArrowHint = "Normal select",
                RoleHandHint = "Link select",
                SizeLabel = "Cursor size",
                SizeHint = "Windows sets the pointer size. This changes how big the picture is inside it.",
                ApplyPair = "Apply pair",
                ApplyArrowOnly = "Arrow only",
                ApplyHandOnly = "Hand only",
                OpenOnSite = "Open on pointer-gallery.example",
                RemoveFromLibrary = "Remove from library",
                RemoveTitleFormat = "Remove “{0}” from your library?",
                RemoveBody = "The saved pictures are deleted from this computer. You can download the pair again from pointer-gallery.example.",
                RemoveAppliedNote = "This pair's active pointers will be restored. Other active cursors will stay on.",
                RemoveButton = "Remove",
                RemoveFailed = "The pair could not be removed. Close any program that uses its files and try again.",
                Cancel = "Cancel",
                Close = "Close",
                Ok = "OK",
                TechnicalDetails = "Technical details",
                BusyFetchingFormat = "Getting pair #{0} from pointer-gallery.example…",
                BusyApplying = "Applying your pointers…",
                BusyRestoring = "Restoring your pointers…",
                BusyRemoving = "Removing cursor…",
                BusyLoading = "Loading…",
                ConfirmWindowTitle = "Apply cursors",
                ConfirmHeading = "Apply this pair?",
                ConfirmCollectionFormat = "From the {0} collection",
                ConfirmChangesBoth = "Changes the Arrow and Hand pointers. All other pointers stay as they are.",
                ConfirmChangesArrow = "Changes only the Arrow pointer. All other pointers stay as they are.",
                ConfirmChangesHand = "Changes only the Hand pointer. All other pointers stay as they are.",
                ConfirmUnchanged = "Stays as it is",
                ActualSize = "Actual size",
                OnLightBackground = "On a light background",
                OnDarkBackground = "On a dark background",
                HotspotHint = "The dot marks the exact click point.",
                ConfirmLimits = "Only the pointers of your Windows account change. Games and apps that draw their own cursor keep theirs. You can return your previous pointers at any time.",
                ConfirmApply = "Apply",
                NoticeOffline = "pointer-gallery.example can't be reached right now, so the copy saved in your library is used.",
                NoticeRemovedOnline = "This pair is no longer on pointer-gallery.example. The copy saved in your library still works.",
                FetchErrorTitle = "Couldn't get this pair",
                FetchNotFound = "This pair is no longer available on pointer-gallery.example.",
                FetchOffline = "Couldn't reach pointer-gallery.example. Check your internet connection and try again.",
                FetchRateLimited = "pointer-gallery.example is receiving too many requests right now. Please try again in a minute.",
                FetchUnavailable = "pointer-gallery.example can't prepare this pair right now. Please try again later.",
                FetchInvalid = "This link doesn't point to a pair that can be applied.",
                FetchDamaged = "The downloaded files didn't pass the safety checks, so nothing was changed. Please try again later.",
                FetchStorage = "The pair couldn't be saved on this computer. Check that the disk isn't full and try again.",
                MissingArrow = "This pair has no arrow pointer, so there is nothing to apply.",
                MissingHand = "This pair has no hand pointer, so there is nothing to apply.",
                NothingToApply = "This pair has nothing that can be applied.",
                ApplyFailedTitle = "Your pointers were not changed",
                ApplyIncompleteTitle = "The change did not complete",
                ApplyInvalid = "This pair can't be applied. Nothing was changed.",
                ApplySourceError = "The saved pictures of this pair are damaged. Remove it and get it again from pointer-gallery.example. Nothing was changed.",
                ApplyVerificationFailed = "Windows couldn't load the prepared cursor files, so nothing was changed.",
                ApplyStorageError = "The cursor files couldn't be written to your user folder. Nothing was changed.",
                ApplyRegistryError = "Windows didn't accept the change completely. Return your previous scheme to get back to a clean state.",
                UnexpectedErrorTitle = "Something went wrong",
                UnexpectedErrorBody = "An unexpected error occurred. Please try again.",
                RestoreDoneTitle = "Your previous pointers are back",
                RestoreDoneBody = "Everything MelleVel changed has been put back.",
                RestorePartialBody = "Your previous pointers are back where possible. Pointers you changed yourself in the meantime were left alone.",
                RestoreNothingTitle = "Nothing to return",
                RestoreNothingBody = "MelleVel hasn't changed any of your current pointers.",
                RestoreFailedTitle = "Your pointers could not be restored",
                RestoreFailedBody = "Windows didn't accept the change. Please try again.",
                RestoreDefaultConfirmTitle = "Restore Windows default cursors?",
                RestoreDefaultConfirmBody = "This resets ALL mouse pointers of your account to the standard Windows scheme — including pointers you set up yourself or with other apps.",
                RestoreDefaultConfirmButton = "Restore defaults",
                RestoreDefaultDoneTitle = "Windows default cursors are back",
                RestoreDefaultDoneBody = "All pointers now use the standard Windows scheme.",
                AboutWindowTitle = "About & limits",
                AboutVersionFormat = "Version {0}",
                AboutWhatChanges = "What MelleVel changes",
                AboutLimitScope = "It changes the system pointers of the current Windows user — the Arrow and the Hand.",
                AboutLimitWhereNot = "It does not affect games and apps that draw their own cursor, the sign-in and UAC screens (the secure desktop), and it may not apply in Remote Desktop.",
                AboutLimitThemes = "A Windows theme change or the pointer size and colour settings can replace these pointers. The app notices this when you open it and offers to apply them again.",
                AboutLimitPrivacy = "No background process while the trail is off, no account, no tracking.",
                AboutUndoTitle = "Undo at any time",
                AboutUndoBody = "“Return my previous scheme” puts back what you had before. “Restore Windows default cursors” resets every pointer. Uninstalling the app also gives your previous pointers back.",
                AboutDataTitle = "Your data",
                AboutDataBody = "Your library and the prepared cursor files are stored on this computer only:",
                AboutOpenFolder = "Open folder",
                AboutPublisher = "Made by Brightvale Studio",
                AlreadyRunningTitle = "MelleVel is already open",
                AlreadyRunningBody = "MelleVel is already running but did not respond. Close it and try again.",
                StartupErrorTitle = "MelleVel can't start",
                StartupDataRootFormat = "The data folder can't be used: {0}"
            };
        }

        /// <summary>
        /// From here on, texts are not stored. Each getter calls a wrapper with an English and a
        /// Ukrainian literal, so the value is resolved on every read through Localize for this
        /// instance's Language. These texts exist on every instance, including catalog-built ones,
        /// without being assigned in either factory.
        /// </summary>
        public string FluentHome { get { return H("Customize", "Персоналізація"); } }
        public string FluentTitle { get { return H("Your cursor, your style", "Твій курсор — твій стиль"); } }
        public string FluentSubtitle { get { return H("Choose your cursors, adjust their size, and add a little magic.", "Обирай курсори, змінюй розмір і додавай трохи магії."); } }
        public string FluentAppearance { get { return H("Appearance", "Вигляд"); } }
        public string FluentDark { get { return H("Dark", "Темна"); } }
        public string FluentLight { get { return H("Light", "Світла"); } }
        public string FluentSystem { get { return H("System", "Системна"); } }
        public string FluentCurrent { get { return H("Current cursors", "Поточні курсори"); } }
        public string FluentCursorSwitch { get { return H("Custom cursors", "Власні курсори"); } }
        public string FluentCursorOn { get { return H("On", "Увімкнено"); } }
        public string FluentCursorOff { get { return H("Off", "Вимкнено"); } }
        public string FluentChooseCursors { get { return H("Choose cursors", "Обрати курсори"); } }
        public string FluentNoSavedCursors { get { return H("Choose a pair in Library first.", "Спершу обери пару в бібліотеці."); } }
        public string FluentLatest { get { return H("Latest", "Останні"); } }
        public string FluentOther { get { return H("Other", "Інші"); } }
        public string FluentCollections { get { return H("Collections", "Колекції"); } }
        public string FluentLibrarySubtitle { get { return H("Your saved cursors, neatly grouped by collection.", "Збережені курсори, згруповані за колекціями."); } }
        public string FluentSearchLibrary { get { return H("Search your library", "Пошук у бібліотеці"); } }
        public string FluentNoLibraryResults { get { return H("No cursors match this search.", "Немає курсорів за цим запитом."); } }
        /// <summary>
        /// Takes two placeholders: {0} for the number shown and {1} for the total. With the English
        /// text, Format(FluentLibraryShownFormat, 20, 57) gives "20 of 57".
        /// </summary>
        public string FluentLibraryShownFormat { get { return H("{0} of {1}", "{0} із {1}"); } }
        public string FluentEmptyLibraryTitle { get { return H("Your library is empty", "Твоя бібліотека порожня"); } }
        public string FluentEmptyLibraryHint { get { return H("Add cursors from the website and they will appear here.", "Додай курсори на сайті — вони з’являться тут."); } }
        /// <summary>
        /// The number 20 is part of both literals and is not formatted from any value. It has to be
        /// edited here if the amount loaded per step changes.
        /// </summary>
        public string FluentLoadMore { get { return H("Load 20 more", "Завантажити ще 20"); } }
        public string FluentMoreOptions { get { return H("More options", "Більше параметрів"); } }
        public string FluentSizeHint { get { return H("100% is the standard size. Larger sizes also enlarge Windows pointers.", "100% — звичайний розмір. Збільшення також впливає на вказівники Windows."); } }
        public string FluentTrailHint { get { return H("A little magic that follows your mouse.", "Трохи магії, що рухається за мишею."); } }
        public string FluentEffectOptions { get { return H("Customize effects", "Налаштувати ефекти"); } }
        public string FluentBrowse { get { return H("Discover cursors", "Знайти курсори"); } }
        public string FluentMoreCursors { get { return H("More cursors", "Більше курсорів"); } }
        public string FluentMoreCursorsHint { get { return H("Open pointer-gallery.example in your browser", "Відкрити pointer-gallery.example у браузері"); } }
        public string FluentRecentHint { get { return H("Select a pair to apply it.", "Обери пару, щоб застосувати."); } }
        public string EditorHotspot { get { return H("Drag the click point", "Перетягни точку кліку"); } }
        public string EditorRotate { get { return H("Drag around to rotate. Arrow keys also work.", "Потягни по колу, щоб повернути. Також працюють клавіші зі стрілками."); } }
        public string EditorFlipX { get { return H("Flip horizontally", "Віддзеркалити горизонтально"); } }
        public string EditorFlipY { get { return H("Flip vertically", "Віддзеркалити вертикально"); } }
        public string EditorReset { get { return H("Reset to original", "Повернути оригінал"); } }
        public string EditorApply { get { return H("Apply", "Застосувати"); } }
        public string EditorDraft { get { return H("Preview · not applied yet", "Перегляд · ще не застосовано"); } }
        public string EditorHelp { get { return H("Drag the dot to set the click point. Drag a circle to rotate.", "Перетягни точку кліку. Потягни за кружечок, щоб повернути."); } }
        public string HomeNow { get { return H("Now", "Зараз"); } }
        public string HomeYours { get { return H("Yours", "Твій"); } }
        public string HomeUseMine { get { return H("Use mine", "Повернути мій"); } }
        public string HomeFixIt { get { return H("Fix it", "Полагодити"); } }
        /// <summary>
        /// {0} receives the current pair's name, so this text must go through Format before it is
        /// shown.
        /// </summary>
        public string HomeCurrentPairFormat { get { return H("Your cursor now: {0}", "Твій курсор зараз: {0}"); } }
        public string HomeStandardPointers { get { return H("Standard Windows pointers", "Стандартні вказівники Windows"); } }
        public string HomeAllCursors { get { return H("All my cursors", "Усі мої курсори"); } }
        public string HomeTileHelp { get { return H("Uses this cursor right away. You can undo it.", "Одразу вмикає цей курсор. Це можна скасувати."); } }
        public string HomeRowName { get { return H("Recently used cursors", "Нещодавні курсори"); } }
        public string HomeEmptyHelp { get { return H("No cursors yet. Find some on pointer-gallery.example.", "Курсорів ще немає. Знайди їх на pointer-gallery.example."); } }
        public string HomeNowHelp { get { return H("What Windows shows now", "Що Windows показує зараз"); } }
        public string HomeYoursHelp { get { return H("Your cursor from MelleVel", "Твій курсор із MelleVel"); } }
        public string HomeTrailInfo { get { return H("About trails", "Про сліди"); } }
        public string HomeTrailPreview { get { return H("Trail preview. It does not start the trail.", "Приклад сліду. Він не вмикає слід."); } }
        public string HomeGrownUpsSections { get { return H("Grown-ups sections", "Розділи для дорослих"); } }
        public string HomePreferences { get { return H("Settings", "Налаштування"); } }
        public string HomeBackToHome { get { return H("Back to Home", "Назад на головну"); } }
        public string HomeItemTitleFormat { get { return H("Pair: {0}", "Пара: {0}"); } }
        public string HomeRolePreviewFormat { get { return H("{0} preview. The dot marks the click point.", "Перегляд: {0}. Крапка показує точку кліку."); } }
        public string HomeNext { get { return H("Next: limits", "Далі: обмеження"); } }
        /// <summary>
        /// Takes one argument, the data folder, which is inserted after the colon in both
        /// languages.
        /// </summary>
        public string HomeDataFolderFormat { get { return H("Your cursors are stored on this computer: {0}", "Курсори зберігаються на цьому комп’ютері: {0}"); } }
        public string HomePrivacyBrowserHelp { get { return H("pointer-gallery.example opens in your browser only when you click its button.", "pointer-gallery.example відкривається в браузері, лише коли натиснеш його кнопку."); } }
        public string HomeTrailsAllowedHelp { get { return H("Lets the Home trail switch work. It does not turn a trail on.", "Дозволяє перемикач сліду на головній. Сам слід не вмикає."); } }
        public string HomeAutostartHelp { get { return H("Opens MelleVel when you sign in to Windows. Off unless you turn it on.", "Відкриває MelleVel після входу у Windows. Вимкнено, доки не ввімкнеш."); } }
        public string HomeLanguageSystemHelp { get { return H("Follows the Windows display language.", "Як мова інтерфейсу Windows."); } }

        /// <summary>
        /// H, T and R are three identical private wrappers around Localize, each used by its own
        /// block of properties. Any of them can be changed on its own, and the change affects only
        /// the getters that call it.
        /// </summary>
        private string H(string english, string ukrainian) => Localize(english, ukrainian);

        /// <summary>
        /// Texts in this block use T. As in the block above, every read goes through Localize with
        /// this instance's Language.
        /// </summary>
        public string KidsConfirmQuestion { get { return T("Want this cursor?", "Хочеш такий курсор?"); } }
        public string KidsYes { get { return T("Yes!", "Хочу!"); } }
        public string KidsNo { get { return T("No, thanks", "Ні, дякую"); } }
        public string KidsTryHere { get { return T("Try it here", "Спробуй тут"); } }
        public string KidsDone { get { return T("Done!", "Готово!"); } }
        public string KidsUndo { get { return T("Undo", "Скасувати"); } }
        public string KidsClose { get { return T("Close", "Закрити"); } }
        public string KidsMyCursors { get { return T("My cursors", "Мої курсори"); } }
        public string KidsTrail { get { return T("Trail", "Слід"); } }
        public string KidsBackToNormal { get { return T("Back to normal", "Повернути як було"); } }
        public string KidsMoreOnSite { get { return T("More on pointer-gallery.example", "Ще більше на pointer-gallery.example"); } }
        public string KidsForGrownUps { get { return T("For grown-ups", "Для дорослих"); } }
        public string KidsToastRestored { get { return T("Back to normal ✓", "Як було ✓"); } }
        public string KidsToastTrailOff { get { return T("Trail off", "Слід вимкнено"); } }
        public string KidsTrailQuestion { get { return T("Want this trail?", "Хочеш такий слід?"); } }
        public string KidsUpdateNeeded { get { return T("Update needed", "Потрібне оновлення"); } }
        public string KidsUpdate { get { return T("Update", "Оновити"); } }
        public string KidsOffline { get { return T("You're offline", "Немає зв’язку"); } }
        public string KidsError { get { return T("That didn't work", "Не вийшло"); } }
        public string KidsRetry { get { return T("Try again", "Спробувати ще"); } }
        public string KidsToastRemoved { get { return T("Removed", "Видалено"); } }
        public string KidsToastAdded { get { return T("Added to your library ✓", "Додано до бібліотеки ✓"); } }
        public string KidsToastAddFailed { get { return T("Couldn't add it. Try again.", "Не вдалося додати. Спробуйте ще."); } }
        public string KidsToastApplyFailed { get { return T("Couldn't apply it. Try again.", "Не вдалося застосувати. Спробуйте ще."); } }
        public string KidsTrailOn { get { return T("Trail on", "Слід увімкнено"); } }
        public string KidsLibrary { get { return T("Library", "Бібліотека"); } }
        public string KidsArrow { get { return T("Arrow", "Стрілка"); } }
        public string KidsHand { get { return T("Hand", "Рука"); } }
        public string KidsApply { get { return T("Apply", "Застосувати"); } }
        public string KidsRemove { get { return T("Remove", "Видалити"); } }
        public string KidsTrailsAllowed { get { return T("Allow trails", "Сліди дозволено"); } }
        public string KidsAutostart { get { return T("Start with Windows", "Запускати з Windows"); } }
        public string KidsWindowsDefaults { get { return T("Windows default cursors", "Стандартні курсори Windows"); } }
        public string KidsDefaultsWarning { get { return T("Replaces current pointers.", "Замінить поточні вказівники."); } }
        public string KidsReset { get { return T("Reset", "Відновити"); } }
        public string KidsBack { get { return T("Back", "Назад"); } }
        public string KidsPrivacy { get { return T("Privacy", "Приватність"); } }
        public string KidsPrivacyLocal { get { return T("Cursors stay here.", "Курсори зберігаються тут."); } }
        public string KidsPrivacyBrowser { get { return T("Website opens in browser.", "Сайт відкривається у браузері."); } }
        public string KidsAbout { get { return T("About", "Про програму"); } }
        public string KidsLimitsRoles { get { return T("Arrow and hand only.", "Лише стрілка й рука."); } }
        public string KidsLimitsGames { get { return T("Games may use others.", "Ігри можуть мати власні."); } }
        public string KidsLanguage { get { return T("Language", "Мова"); } }
        public string KidsTrayPause { get { return T("Pause 1 hour", "Пауза 1 год"); } }
        public string KidsTrayTrailOff { get { return T("Turn trail off", "Вимкнути слід"); } }
        public string KidsTrayOpen { get { return T("Open", "Відкрити"); } }
        public string KidsExit { get { return T("Exit", "Вийти"); } }
        public string KidsExitQuestion { get { return T("Exit MelleVel?", "Вийти з MelleVel?"); } }
        public string KidsExitDetail { get { return T("The trail will stop. Your cursors stay applied.", "Слід зупиниться. Застосовані курсори залишаться."); } }
        public string KidsWaitBeforeExit { get { return T("Please wait until loading finishes.", "Зачекай, поки завершиться завантаження."); } }
        public string KidsTrailStopFailed { get { return T("The trail could not be stopped. Use its tray menu to turn it off.", "Не вдалося зупинити слід. Вимкни його через меню біля годинника."); } }
        public string KidsReadyToApply { get { return T("Ready to apply.", "Можна застосувати."); } }
        public string KidsInfo { get { return T("More information", "Докладніше"); } }
        /// <summary>
        /// Takes two placeholders: {0} is the current page and {1} is the page count. Arguments 2
        /// and 5 give "Page 2 of 5" with the English text.
        /// </summary>
        public string KidsInfoPageFormat { get { return T("Page {0} of {1}", "Сторінка {0} з {1}"); } }
        public string KidsInfoNext { get { return T("Next page", "Наступна сторінка"); } }
        public string KidsInfoPrevious { get { return T("Previous page", "Попередня сторінка"); } }
        public string KidsHome { get { return T("Home", "Головна"); } }
        public string KidsPreviewOnly { get { return T("Preview only. Your Windows cursor does not change here.", "Лише перегляд. Курсор Windows тут не змінюється."); } }
        public string KidsApplied { get { return T("In use now", "Зараз використовується"); } }
        public string KidsSelected { get { return T("Selected", "Вибрано"); } }
        public string KidsUnchanged { get { return T("Unchanged", "Без змін"); } }
        public string KidsLoading { get { return T("Loading…", "Завантаження…"); } }
        public string KidsTrailComingLater { get { return T("Trails come in a newer version of MelleVel.", "Сліди з’являться в новішій версії MelleVel."); } }
        public string KidsTrailBlocked { get { return T("A grown-up turned trails off.", "Сліди вимкнув дорослий."); } }
        /// <summary>
        /// {0} is the remaining number of seconds. Format renders an int argument under the
        /// invariant culture, so 10 appears as "10".
        /// </summary>
        public string KidsUndoSecondsFormat { get { return T("Quick undo: {0} s", "Швидке скасування: {0} с"); } }
        public string KidsRestoreHelp { get { return T("Puts back the cursors you had before MelleVel and stops the trail.", "Повертає курсори, які були до MelleVel, і вимикає слід."); } }
        public string KidsWebsiteHelp { get { return T("Opens pointer-gallery.example in your browser.", "Відкриває pointer-gallery.example у браузері."); } }
        public string KidsGrownUpsHelp { get { return T("Library, settings, privacy and limits.", "Бібліотека, налаштування, приватність і обмеження."); } }
        /// <summary>
        /// Declared in the middle of the block it serves. Its placement has no effect, because C#
        /// members can be used before their textual declaration.
        /// </summary>
        private string T(string english, string ukrainian) => Localize(english, ukrainian);
        public string KidsToastApplied { get { return T("Done ✓", "Готово ✓"); } }
        public string KidsTrailAnimationsOff { get { return T("Windows animations are off.", "Анімації Windows вимкнено."); } }
        public string KidsTrailFlashing { get { return T("This trail flashes.", "Цей слід блимає."); } }
        public string KidsSuggestedByWebsite { get { return T("A web page suggested this. Nothing changes until you say yes.", "Це запропонувала вебсторінка. Нічого не зміниться, доки ти не скажеш «Хочу!»."); } }
        public string KidsTryZoneHelp { get { return T("Move the mouse here to try the new cursor, or press Enter to see it. Preview only: your Windows cursor does not change.", "Наведи сюди мишку, щоб спробувати новий курсор, або натисни Enter, щоб побачити його. Лише перегляд: курсор Windows не змінюється."); } }
        public string KidsTrailPreviewHelp { get { return T("Preview only. The trail starts only after you say yes.", "Лише перегляд. Слід увімкнеться тільки після «Хочу!»."); } }
        public string KidsTrailDetails { get { return T("A trail draws little shapes behind the mouse pointer. You can pause it or turn it off from the tray icon or Home at any time.", "Слід малює маленькі фігурки за вказівником миші. Його можна будь-коли призупинити або вимкнути на значку в треї чи на «Головній»."); } }
        public string KidsUndoHelp { get { return T("Puts back what you had just before.", "Повертає те, що було щойно."); } }
        public string KidsDoneAnnouncement { get { return T("Done. Your new cursor is on.", "Готово. Новий курсор увімкнено."); } }
        public string KidsOfflineDetails { get { return T("pointer-gallery.example can't be reached right now. Cursors you already have keep working offline.", "Зараз немає зв’язку з pointer-gallery.example. Курсори, які вже є, працюють і без інтернету."); } }
        /// <summary>
        /// Takes one argument, the installed version text, which appears inside the brackets in
        /// both languages.
        /// </summary>
        public string KidsUpdateDetailsFormat { get { return T("This button needs a newer MelleVel (you have {0}). Update opens the Brightvale Studio download page in your browser; nothing installs by itself.", "Для цієї кнопки потрібна новіша версія MelleVel (у тебе {0}). «Оновити» відкриває сторінку завантаження Brightvale Studio у браузері; нічого не встановлюється саме."); } }
        public string KidsErrorNothingChanged { get { return T("Nothing was changed.", "Нічого не змінилося."); } }
        public string KidsErrorCheckState { get { return T("The change did not finish. Back to normal puts back the cursors you had before MelleVel.", "Зміна не завершилася. «Повернути як було» поверне курсори, які були до MelleVel."); } }
        /// <summary>
        /// These settings texts call the H wrapper while sitting among the T texts. Their behaviour
        /// is the same, because H and T both forward to Localize.
        /// </summary>
        public string SettingsTitle { get { return H("Settings", "Налаштування"); } }
        public string SettingsSubtitle { get { return H("Make MelleVel work your way.", "Налаштуй MelleVel під себе."); } }
        public string SettingsStartup { get { return H("Startup & window", "Запуск і вікно"); } }
        public string SettingsStartWindows { get { return H("Start with Windows", "Запускати разом із Windows"); } }
        public string SettingsStartWindowsHint { get { return H("Keep MelleVel ready when you sign in.", "MelleVel буде готовий до роботи після входу в Windows."); } }
        public string SettingsStartMinimized { get { return H("Start minimized", "Запускати згорнутим"); } }
        public string SettingsStartMinimizedHint { get { return H("Start in the system tray. Open the window from its icon.", "Запускати в системному треї. Вікно можна відкрити через іконку."); } }
        public string SettingsCloseToTray { get { return H("Minimize to tray when closing", "Згортати в трей при закритті"); } }
        public string SettingsCloseToTrayHint { get { return H("The × button hides the window. Choose Exit in the tray menu to quit.", "Кнопка × приховує вікно. Щоб закрити програму, обери «Вийти» в меню трея."); } }
        public string SettingsLanguage { get { return H("Language", "Мова"); } }
        public string SettingsLanguageHint { get { return H("Choose the language of the app or follow Windows.", "Обери мову програми або використовуй мову Windows."); } }
        public string SettingsSavedHint { get { return H("Changes are saved automatically.", "Зміни зберігаються автоматично."); } }
        /// <summary>
        /// Texts in this block use R, again a pass-through to Localize. The paused texts are read
        /// by PauseReasonText, and the TrailLimit texts by TrailLimits.
        /// </summary>
        public string KidsTrailPaused { get { return R("Paused", "Пауза"); } }
        public string KidsTrailPausedFullscreen { get { return R("Paused: full screen", "Пауза: повний екран"); } }
        public string KidsTrailPausedPresentation { get { return R("Paused: presentation", "Пауза: презентація"); } }
        public string KidsTrailPausedCursorHidden { get { return R("Paused: pointer hidden", "Пауза: курсор прихований"); } }
        public string KidsTrailPausedLocked { get { return R("Paused: screen locked", "Пауза: екран заблоковано"); } }
        public string KidsTrailPausedRemote { get { return R("Paused: remote desktop", "Пауза: віддалений доступ"); } }
        public string KidsTrailPausedDisplayOff { get { return R("Paused: screen off", "Пауза: екран вимкнено"); } }
        public string KidsTrailPausedBattery { get { return R("Paused: battery saver", "Пауза: економія заряду"); } }
        public string KidsTrailPausedAnimationsOff { get { return R("Paused: animations off", "Пауза: анімації вимкнено"); } }
        public string KidsTrailPausedHighContrast { get { return R("Paused: high contrast", "Пауза: висока контрастність"); } }
        public string KidsTrailPausedHour { get { return R("Paused for an hour", "Пауза на годину"); } }
        public string KidsTrails { get { return R("Trails", "Сліди"); } }
        public string KidsTrailNone { get { return R("No trail yet", "Сліду ще немає"); } }
        public string KidsTurnOff { get { return R("Turn off", "Вимкнути"); } }
        public string KidsTrailNotAvailable { get { return R("This trail is not available on pointer-gallery.example.", "Цього сліду немає на pointer-gallery.example."); } }
        public string HomeTrailsSectionHelp { get { return R("Whether trails are allowed, whether MelleVel starts with Windows, and what a trail cannot do.", "Чи дозволено сліди, чи запускати MelleVel разом із Windows і чого слід не може."); } }
        /// <summary>
        /// Takes one argument, the trail description, placed after the colon in both languages.
        /// </summary>
        public string HomeTrailCurrentFormat { get { return R("Trail now: {0}", "Слід зараз: {0}"); } }
        public string HomeTrailPolicyLocked { get { return R("A grown-up set this for the whole computer. It cannot be changed here.", "Це налаштував дорослий для всього комп’ютера. Тут змінити не можна."); } }
        public string HomeAutostartTrailHelp { get { return R("Also brings the trail back after a restart. Only this switch writes the Windows start-up entry.", "Також повертає слід після перезапуску. Лише цей перемикач створює запис автозапуску Windows."); } }
        public string TrailLimitHelper { get { return R("The trail is drawn by a small MelleVel helper. It runs only while the trail is on, its icon is next to the clock, and it uses no processor time while the mouse rests.", "Слід малює невеликий помічник MelleVel. Він працює лише поки слід увімкнено, його значок видно біля годинника, і коли миша стоїть, процесор він не використовує."); } }
        public string TrailLimitPauses { get { return R("The trail stops in full-screen games and video, during presentations, in battery saver, and when animation is turned off in Windows.", "Слід зупиняється в повноекранних іграх і відео, під час презентацій, у режимі економії заряду та коли в Windows вимкнено анімацію."); } }
        public string TrailLimitSecureDesktop { get { return R("There is no trail on the lock and sign-in screens, in administrator prompts (UAC), over the Start menu, notifications and Alt+Tab.", "Сліду немає на екрані блокування і входу, у запитах адміністратора (UAC), над меню «Пуск», сповіщеннями та Alt+Tab."); } }
        public string TrailLimitOtherApps { get { return R("There is no trail in apps that hide or draw their own pointer. Remote Desktop is not supported.", "Сліду не буде в програмах, які ховають або малюють власний вказівник. Віддалений робочий стіл не підтримується."); } }
        public string TrailLimitCapture { get { return R("The trail is visible in screenshots and while you share your screen, just like the pointer itself.", "Слід видно на знімках екрана і під час показу екрана, так само як і вказівник."); } }
        public string TrailLimitBrowserExtension { get { return R("If a browser extension draws a trail as well, the browser shows two. Turn one of them off.", "Якщо в браузері увімкнено ще й слід розширення, у браузері буде два сліди. Вимкніть один."); } }

        /// <summary>
        /// Builds a one-line trail status. It returns "" when the state is null or the trail is
        /// off. It returns the result of DisplayText.Clean for the preset name, called with 40,
        /// when the trail is on and not paused. It returns the localized pause reason when the
        /// trail is on but paused. IsOn is checked before IsPaused, so a state marked paused but
        /// off still gives "".
        /// </summary>
        public string TrailStateLine(TrailUiState state)
        {
            if (state == null || !state.IsOn) return "";
            if (!state.IsPaused) return DisplayText.Clean(state.PresetName, 40);
            return PauseReasonText(state.PauseReason);
        }

        /// <summary>
        /// Maps each named TrailPauseReason to its own localized text, with User mapped to the
        /// one-hour pause text. Any other value, such as a reason added to the enum later or a
        /// value cast from an int, falls back to the generic paused text.
        /// </summary>
        public string PauseReasonText(MelleVel.Core.Trails.TrailPauseReason reason)
        {
            switch (reason)
            {
                case MelleVel.Core.Trails.TrailPauseReason.Fullscreen: return KidsTrailPausedFullscreen;
                case MelleVel.Core.Trails.TrailPauseReason.Presentation: return KidsTrailPausedPresentation;
                case MelleVel.Core.Trails.TrailPauseReason.CursorHidden: return KidsTrailPausedCursorHidden;
                case MelleVel.Core.Trails.TrailPauseReason.SessionLocked: return KidsTrailPausedLocked;
                case MelleVel.Core.Trails.TrailPauseReason.RemoteSession: return KidsTrailPausedRemote;
                case MelleVel.Core.Trails.TrailPauseReason.DisplayOff: return KidsTrailPausedDisplayOff;
                case MelleVel.Core.Trails.TrailPauseReason.BatterySaver: return KidsTrailPausedBattery;
                case MelleVel.Core.Trails.TrailPauseReason.AnimationsOff: return KidsTrailPausedAnimationsOff;
                case MelleVel.Core.Trails.TrailPauseReason.HighContrast: return KidsTrailPausedHighContrast;
                case MelleVel.Core.Trails.TrailPauseReason.User: return KidsTrailPausedHour;
                default: return KidsTrailPaused;
            }
        }

        /// <summary>
        /// Returns a new array on each call, holding six texts in a fixed order: helper, pauses,
        /// secure desktop, other apps, capture and browser extension. Each element is resolved
        /// through Localize at call time, and callers may modify the returned array without
        /// affecting later calls.
        /// </summary>
        public string[] TrailLimits()
        {
            return new[] { TrailLimitHelper, TrailLimitPauses, TrailLimitSecureDesktop, TrailLimitOtherApps, TrailLimitCapture, TrailLimitBrowserExtension };
        }
        private string R(string english, string ukrainian) => Localize(english, ukrainian);

        /// <summary>
        /// Builds the Ukrainian set with the same property list as CreateEnglish; a property left
        /// out here reads as "" in Ukrainian only. The three count texts match the uk branch of
        /// PluralCategoryOf. 1 and 21 get "{0} пара", 2 to 4 and 22 get "{0} пари", and 0, 5 to 20
        /// and 25 get "{0} пар".
        /// </summary>
        static UiStrings CreateUkrainian()
        {
            // Placeholders keep the same numbered positions as in English. StatusMixedPairsFormat,
            // for example, still uses {0} for the arrow name and {1} for the hand name, so callers
            // can pass the same arguments in either language.
            return new UiStrings(UiLanguage.Ukrainian)
            {
                AppName = "MelleVel",
                AppTagline = "Ваші вказівники з pointer-gallery.example у Windows",
                OpenSite = "Відкрити pointer-gallery.example",
                AboutButton = "Про програму й обмеження",
                LanguageButtonHint = "Мова інтерфейсу",
                LanguageSystem = "Як у Windows",
                LanguageEnglish = "English",
                LanguageUkrainian = "Українська",

                StatusNotAppliedTitle = "Ваші вказівники Windows не змінено",
                StatusNotAppliedDetail = "Виберіть пару з бібліотеки або натисніть «Застосувати у Windows» на pointer-gallery.example.",
                StatusAppliedFormat = "Застосовано: {0}",
                StatusAppliedDetail = "Нові вказівники лишаються, доки ви їх не зміните. Поки слід вимкнено, у фоні нічого не працює.",
                StatusArrowOnlyFormat = "{0} (лише стрілка)",
                StatusHandOnlyFormat = "{0} (лише рука)",
                StatusMixedPairsFormat = "{0} (стрілка) і {1} (рука)",
                StatusUnknownPair = "пара з pointer-gallery.example",
                StatusReplacedTitle = "Windows або інша програма замінила ваші курсори",
                StatusPartiallyReplacedTitle = "Windows або інша програма замінила частину ваших курсорів",
                StatusReplacedDetail = "Так буває після зміни теми або розміру чи кольору вказівника в Параметрах.",
                StatusFilesMissingTitle = "Бракує деяких файлів курсорів",
                StatusFilesMissingDetail = "Натомість Windows показує стандартний вказівник. Застосуйте пару ще раз, щоб це виправити.",
                StatusInterruptedTitle = "Остання зміна не завершилася",
                StatusInterruptedDetail = "Поверніть попередню схему, щоб відновити чистий стан.",
                ActionApplyAgain = "Застосувати знову",
                ActionRestorePrevious = "Повернути мою попередню схему",
                ActionRestoreDefault = "Відновити стандартні курсори Windows",
                ElevatedTitle = "MelleVel запущено від імені адміністратора",
                ElevatedDetail = "Зміни можуть потрапити до облікового запису адміністратора, а не до вашого. Закрийте програму й запустіть її звичайним способом.",
                DevBadgeFormat = "Розробка: {0}",
                UpdateAvailableFormat = "Доступна версія MelleVel {0}",
                UpdateAvailableDetail = "Завантажте її з pointer-gallery.example. Бібліотека й вказівники лишаться без змін.",
                UpdateUnsupportedTitle = "Ця версія MelleVel застаріла",
                UpdateUnsupportedDetail = "Будь ласка, встановіть найновішу версію з pointer-gallery.example.",
                UpdateDownload = "Завантажити нову версію",
                Dismiss = "Сховати",

                LibraryTitle = "Ваша бібліотека",
                LibraryHint = "Працює офлайн. Пари, які ви застосовуєте з pointer-gallery.example, зберігаються тут.",
                LibraryCountOneFormat = "{0} пара",
                LibraryCountFewFormat = "{0} пари",
                LibraryCountManyFormat = "{0} пар",
                LibraryEmptyTitle = "Бібліотека поки порожня",
                LibraryEmptyBody = "Знайдіть пару до вподоби на pointer-gallery.example і натисніть «Застосувати у Windows». Вона з’явиться тут і працюватиме навіть офлайн.",
                LibraryBrowse = "Перейти на pointer-gallery.example",
                LibraryProblems = "Деякі збережені елементи не вдалося прочитати, тому їх пропущено.",
                BadgeApplied = "Застосовано",
                BadgeOffline = "Лише в бібліотеці",
                BadgeOfflineHint = "Цієї пари вже немає на pointer-gallery.example. Збережена копія й далі працює.",
                DetailsPlaceholder = "Виберіть пару, щоб побачити її тут.",
                RoleArrow = "Стрілка",
                RoleHand = "Рука",
                RoleArrowHint = "Звичайний вибір",
                RoleHandHint = "Вибір посилання",
                SizeLabel = "Розмір курсора",
                SizeHint = "Розмір вказівника задає Windows. Тут змінюється розмір малюнка всередині нього.",
                ApplyPair = "Застосувати пару",
                ApplyArrowOnly = "Лише стрілку",
                ApplyHandOnly = "Лише руку",
                OpenOnSite = "Відкрити на pointer-gallery.example",
                RemoveFromLibrary = "Видалити з бібліотеки",
                RemoveTitleFormat = "Видалити «{0}» з бібліотеки?",
                RemoveBody = "Збережені малюнки буде видалено з цього комп’ютера. Пару можна знову завантажити з pointer-gallery.example.",
                RemoveAppliedNote = "Активні вказівники цієї пари буде відновлено. Інші активні курсори залишаться.",
                RemoveButton = "Видалити",
                RemoveFailed = "Не вдалося видалити пару. Закрийте програми, що використовують її файли, і спробуйте ще раз.",
                Cancel = "Скасувати",
                Close = "Закрити",
                Ok = "Гаразд",
                TechnicalDetails = "Технічні подробиці",
                BusyFetchingFormat = "Отримуємо пару #{0} з pointer-gallery.example…",
                BusyApplying = "Застосовуємо вказівники…",
                BusyRestoring = "Відновлюємо вказівники…",
                BusyRemoving = "Видаляємо курсор…",
                BusyLoading = "Завантаження…",
                ConfirmWindowTitle = "Застосування курсорів",
                ConfirmHeading = "Застосувати цю пару?",
                ConfirmCollectionFormat = "З колекції «{0}»",
                ConfirmChangesBoth = "Змінить вказівники «Стрілка» і «Рука». Усі інші вказівники лишаться як є.",
                ConfirmChangesArrow = "Змінить лише вказівник «Стрілка». Усі інші вказівники лишаться як є.",
                ConfirmChangesHand = "Змінить лише вказівник «Рука». Усі інші вказівники лишаться як є.",
                ConfirmUnchanged = "Без змін",
                ActualSize = "Реальний розмір",
                OnLightBackground = "На світлому тлі",
                OnDarkBackground = "На темному тлі",
                HotspotHint = "Крапка позначає точку натискання.",
                ConfirmLimits = "Змінюються лише вказівники вашого облікового запису Windows. Ігри та програми з власним курсором лишають свій. Попередні вказівники можна повернути будь-коли.",
                ConfirmApply = "Застосувати",
                NoticeOffline = "Зараз немає зв’язку з pointer-gallery.example, тому використовується копія з вашої бібліотеки.",
                NoticeRemovedOnline = "Цієї пари вже немає на pointer-gallery.example. Копія у вашій бібліотеці й далі працює.",
                FetchErrorTitle = "Не вдалося отримати цю пару",
                FetchNotFound = "Ця пара більше не доступна на pointer-gallery.example.",
                FetchOffline = "Не вдалося з’єднатися з pointer-gallery.example. Перевірте підключення до інтернету й спробуйте ще раз.",
                FetchRateLimited = "Зараз pointer-gallery.example отримує забагато запитів. Спробуйте ще раз за хвилину.",
                FetchUnavailable = "Зараз pointer-gallery.example не може підготувати цю пару. Спробуйте пізніше.",
                FetchInvalid = "Це посилання не веде до пари, яку можна застосувати.",
                FetchDamaged = "Завантажені файли не пройшли перевірку безпеки, тож нічого не змінено. Спробуйте пізніше.",
                FetchStorage = "Не вдалося зберегти пару на цьому комп’ютері. Перевірте, чи не заповнений диск, і спробуйте ще раз.",
                MissingArrow = "У цій парі немає стрілки, тож застосовувати нічого.",
                MissingHand = "У цій парі немає руки, тож застосовувати нічого.",
                NothingToApply = "У цій парі немає нічого, що можна застосувати.",
                ApplyFailedTitle = "Вказівники не змінено",
                ApplyIncompleteTitle = "Зміну не завершено",
                ApplyInvalid = "Цю пару неможливо застосувати. Нічого не змінено.",
                ApplySourceError = "Збережені малюнки цієї пари пошкоджено. Видаліть її та отримайте знову з pointer-gallery.example. Нічого не змінено.",
                ApplyVerificationFailed = "Windows не змогла завантажити підготовлені файли курсорів, тож нічого не змінено.",
                ApplyStorageError = "Не вдалося записати файли курсорів у вашу теку користувача. Нічого не змінено.",
                ApplyRegistryError = "Windows прийняла зміну не повністю. Поверніть попередню схему, щоб відновити чистий стан.",
                UnexpectedErrorTitle = "Щось пішло не так",
                UnexpectedErrorBody = "Сталася неочікувана помилка. Спробуйте ще раз.",
                RestoreDoneTitle = "Попередні вказівники повернуто",
                RestoreDoneBody = "Усе, що змінив MelleVel, повернуто на місце.",
                RestorePartialBody = "Попередні вказівники повернуто там, де це можливо. Вказівників, які ви тим часом змінили самі, не чіпали.",
                RestoreNothingTitle = "Нічого повертати",
                RestoreNothingBody = "MelleVel не змінював жодного з ваших поточних вказівників.",
                RestoreFailedTitle = "Не вдалося відновити вказівники",
                RestoreFailedBody = "Windows не прийняла зміну. Спробуйте ще раз.",
                RestoreDefaultConfirmTitle = "Відновити стандартні курсори Windows?",
                RestoreDefaultConfirmBody = "Усі вказівники миші вашого облікового запису буде скинуто до стандартної схеми Windows — зокрема й ті, які ви налаштували самі чи іншими програмами.",
                RestoreDefaultConfirmButton = "Відновити стандартні",
                RestoreDefaultDoneTitle = "Стандартні курсори Windows повернуто",
                RestoreDefaultDoneBody = "Усі вказівники тепер використовують стандартну схему Windows.",
                AboutWindowTitle = "Про програму й обмеження",
                AboutVersionFormat = "Версія {0}",
                AboutWhatChanges = "Що змінює MelleVel",
                AboutLimitScope = "Програма змінює системні вказівники поточного користувача Windows — стрілку й руку.",
                AboutLimitWhereNot = "Вона не впливає на ігри та програми, що малюють власний курсор, на екран входу й запити UAC (захищений робочий стіл) і може не діяти у віддаленому робочому столі.",
                AboutLimitThemes = "Зміна теми Windows або налаштувань розміру й кольору вказівника може замінити ці вказівники. Програма помітить це, коли ви її відкриєте, і запропонує застосувати їх знову.",
                AboutLimitPrivacy = "Поки слід вимкнено — без фонового процесу, без облікового запису, без стеження.",
                AboutUndoTitle = "Можна скасувати будь-коли",
                AboutUndoBody = "«Повернути мою попередню схему» відновлює те, що було раніше. «Відновити стандартні курсори Windows» скидає всі вказівники. Видалення програми теж повертає ваші попередні вказівники.",
                AboutDataTitle = "Ваші дані",
                AboutDataBody = "Бібліотека й підготовлені файли курсорів зберігаються лише на цьому комп’ютері:",
                AboutOpenFolder = "Відкрити теку",
                AboutPublisher = "Розробник — Brightvale Studio",
                AlreadyRunningTitle = "MelleVel уже відкрито",
                AlreadyRunningBody = "MelleVel уже працює, але не відповідає. Закрийте його й спробуйте ще раз.",
                StartupErrorTitle = "MelleVel не може запуститися",
                StartupDataRootFormat = "Теку даних неможливо використати: {0}"
            };
        }
    }
}

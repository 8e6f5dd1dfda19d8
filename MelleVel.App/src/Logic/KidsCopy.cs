namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The child-facing word budget (12 visible words) and the short words for a cursor pair.
    /// </summary>
    public static class KidsCopy
    {
        public const int MaxVisibleWords = 12;

        /// <summary>
        /// The rule the visible-word budget uses: a token counts when it has a
        /// letter or digit, so spaces and lone punctuation do not count.
        /// </summary>
        public static int CountWords(IEnumerable<string> texts)
        {
            if (texts == null)
            {
                throw new ArgumentNullException("texts");
            }

            int count = 0;
            foreach (string text in texts)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // A null separator array splits on any white space, including non-breaking spaces.
                string[] parts = text.Split(
                    (char[])null,
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    // Unlike InfoDisclosure, other-number characters alone do not make a word
                    // here.
                    if (HasLetterOrDigit(part))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        public static int CountWords(params string[] texts)
        {
            return CountWords((IEnumerable<string>)texts);
        }

        /// <summary>
        /// The first <paramref name="maxWords"/> words of the name, with an
        /// ellipsis when there were more.
        /// </summary>
        public static string ShortName(string name, int maxWords = 2)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            string[] words = name.Split(
                (char[])null,
                StringSplitOptions.RemoveEmptyEntries);
            // Leading, trailing and repeated spaces collapse to single spaces even when no words
            // are dropped.
            if (words.Length <= maxWords)
            {
                return string.Join(" ", words);
            }

            // "Big Blue Shiny Arrow" with two words becomes "Big Blue…"; a maxWords of zero or
            // less leaves just the ellipsis.
            return string.Join(" ", words, 0, maxWords) + "…";
        }

        public static string[] Confirmation(UiStrings s, string pairName)
        {
            return new[]
            {
                s.KidsConfirmQuestion,
                ShortName(pairName),
                s.KidsTryHere,
                s.KidsYes,
                s.KidsNo
            };
        }

        public static string[] Done(UiStrings s)
        {
            // "10" counts as one visible word in the budget.
            return new[] { s.KidsDone, s.KidsUndo, "10", s.KidsClose };
        }

        public static string[] Home(UiStrings s)
        {
            return new[]
            {
                s.KidsMyCursors,
                s.KidsTrail,
                s.KidsBackToNormal,
                s.KidsMoreOnSite,
                s.KidsForGrownUps
            };
        }

        public static string[] ToastRestored(UiStrings s)
        {
            return new[] { s.KidsToastRestored, s.KidsUndo };
        }

        public static string[] ToastTrailOff(UiStrings s)
        {
            return new[] { s.KidsToastTrailOff, s.KidsUndo };
        }

        public static string[] ToastRemoved(UiStrings s)
        {
            return new[] { s.KidsToastRemoved, s.KidsUndo };
        }

        /// <summary>
        /// Grown-ups Library: the heading, the library and a path back.
        /// </summary>
        public static string[] GrownUpsLibrary(UiStrings s)
        {
            return new[] { s.KidsForGrownUps, s.KidsLibrary, s.KidsBackToNormal };
        }

        /// <summary>
        /// Grown-ups Item: the pair's short name, its two roles, the three
        /// sizes as percentages, and the apply, remove and back buttons.
        /// </summary>
        public static string[] GrownUpsItem(UiStrings s, string pairName)
        {
            // The pair's name is shortened to its first words, so a very long pair name cannot
            // make the row of this page unreadable.
            return new[]
            {
                ShortName(pairName),
                s.KidsArrow,
                s.KidsHand,
                "100%",
                "75%",
                "50%",
                s.KidsApply,
                s.KidsRemove,
                s.KidsBackToNormal
            };
        }

        /// <summary>
        /// Grown-ups Preferences: two switches and a path back.
        /// </summary>
        public static string[] GrownUpsPreferences(UiStrings s)
        {
            return new[]
            {
                s.KidsTrailsAllowed,
                s.KidsAutostart,
                s.KidsBackToNormal
            };
        }

        /// <summary>
        /// The grown-ups reset warning: what happens, the reset and back
        /// buttons, and the way out.
        /// </summary>
        public static string[] GrownUpsResetWarning(UiStrings s)
        {
            return new[]
            {
                s.KidsWindowsDefaults,
                s.KidsDefaultsWarning,
                s.KidsReset,
                s.KidsBack,
                s.KidsBackToNormal
            };
        }

        /// <summary>
        /// Grown-ups Privacy.
        /// </summary>
        public static string[] GrownUpsPrivacy(UiStrings s)
        {
            return new[] { s.KidsPrivacy, s.KidsPrivacyLocal, s.KidsPrivacyBrowser, s.KidsBackToNormal };
        }

        /// <summary>
        /// Grown-ups About: the company line, the about text and a path back.
        /// </summary>
        public static string[] GrownUpsAbout(UiStrings s)
        {
            // The company line is a fixed word, not a localized string, and counts toward the
            // budget.
            return new[] { "Contoso Studio", s.KidsAbout, s.KidsBackToNormal };
        }

        /// <summary>
        /// Grown-ups Limits: what this applet deliberately does not touch,
        /// written where a grown-up can find it.
        /// </summary>
        public static string[] GrownUpsLimits(UiStrings s)
        {
            return new[] { s.KidsLimitsRoles, s.KidsLimitsGames, s.KidsBackToNormal };
        }

        /// <summary>
        /// Grown-ups Language: the two languages and the way back.
        /// </summary>
        public static string[] GrownUpsLanguage(UiStrings s)
        {
            return new[] { s.LanguageUkrainian, s.LanguageEnglish, s.KidsBackToNormal };
        }

        public static string[] TrailConfirmation(UiStrings s, string trailName)
        {
            return new[]
            {
                s.KidsTrailQuestion,
                ShortName(trailName),
                s.KidsTryHere,
                s.KidsYes,
                s.KidsNo
            };
        }

        public static string[] NewerVersion(UiStrings s)
        {
            return new[] { s.KidsUpdateNeeded, s.KidsUpdate, s.KidsClose };
        }

        public static string[] Offline(UiStrings s)
        {
            return new[] { s.KidsOffline, s.KidsMyCursors, s.KidsClose };
        }

        public static string[] Error(UiStrings s)
        {
            return new[] { s.KidsError, s.KidsRetry, s.KidsClose };
        }

        /// <summary>
        /// The tray menu: pause, trail off and open.
        /// </summary>
        public static string[] TrayMenu(UiStrings s)
        {
            return new[] { s.KidsTrayPause, s.KidsTrayTrailOff, s.KidsTrayOpen };
        }

        private static bool HasLetterOrDigit(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                if (char.IsLetterOrDigit(token[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

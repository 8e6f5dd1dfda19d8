namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The words on Home and the grown-ups pages, as the word count sees them.
    /// </summary>
    public static class HomeCopy
    {
        /// <summary>
        /// The full Home for the state of the system right now: My cursors,
        /// the trail, back to normal and for grown-ups, then the trail
        /// status, then the status card's rows and its button.
        /// <paramref name="card"/> decides whether the status words are
        /// here at all.
        /// </summary>
        public static string[] Home(UiStrings s, StatusCard card)
        {
            return Home(s, card, null);
        }

        public static string[] Home(UiStrings s, StatusCard card, TrailSwitchState trail)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            string status = TrailStatus(card, trail);
            // With neither a card nor a trail status this is the calm Home, which also carries the
            // website words.
            if ((card == null || !card.IsVisible) && status.Length == 0)
            {
                return KidsCopy.Home(s);
            }

            // The busy Home drops the website line, matching ShowsWebsiteButton, so the word count
            // matches what is drawn.
            var slots = new List<string>
            {
                s.KidsMyCursors,
                s.KidsTrail,
                s.KidsBackToNormal,
                s.KidsForGrownUps
            };
            if (status.Length > 0)
            {
                // The trail status is only added when the card is hidden, because TrailStatus
                // returns empty otherwise.
                slots.Add(status);
            }

            if (card != null && card.IsVisible)
            {
                if (card.ShowsNowAndYours)
                {
                    slots.Add(s.HomeNow);
                    slots.Add(s.HomeYours);
                }

                if (card.HasAction)
                {
                    slots.Add(card.ButtonText);
                }
            }

            return slots.ToArray();
        }

        /// <summary>
        /// Finished Home has no status card. The website belongs to that calm
        /// screen; the moment the card states or repairs something, the body
        /// shows that card instead.
        /// </summary>
        public static bool ShowsWebsiteButton(StatusCard card)
        {
            return card == null || !card.IsVisible;
        }

        /// <summary>
        /// The website button shows only when there is neither a status card
        /// nor a trail status line.
        /// </summary>
        public static bool ShowsWebsiteButton(StatusCard card, TrailSwitchState trail)
        {
            // Both must be absent; a trail status line alone is enough to hide the website button.
            return ShowsWebsiteButton(card) && TrailStatus(card, trail).Length == 0;
        }

        /// <summary>
        /// A visible status card takes the place of the trail status line.
        /// </summary>
        public static string TrailStatus(StatusCard card, TrailSwitchState trail)
        {
            if (card != null && card.IsVisible)
            {
                return string.Empty;
            }

            return trail == null ? string.Empty : trail.StatusText;
        }

        /// <summary>
        /// The library page when it has no cursors.
        /// </summary>
        public static string[] EmptyLibrary(UiStrings s)
        {
            return new string[] { s.KidsForGrownUps, s.KidsLibrary, s.KidsMoreOnSite, s.KidsBackToNormal };
        }

        /// <summary>
        /// Preferences: two switches and a path back.
        /// </summary>
        public static string[] Preferences(UiStrings s)
        {
            return new string[] { s.KidsTrails, s.KidsWindowsDefaults, s.KidsBackToNormal };
        }

        /// <summary>
        /// Trails: the allow and autostart switches, the trail's name (or none),
        /// a turn-off button while on, then a path back.
        /// </summary>
        public static string[] Trails(UiStrings s, TrailSwitchState trail)
        {
            return new string[]
            {
                s.KidsTrailsAllowed,
                s.KidsAutostart,
                trail != null && trail.IsOn
                    ? KidsCopy.ShortName(trail.PresetName, 2)
                    : s.KidsTrailNone,
                trail != null && trail.IsOn ? s.KidsTurnOff : null,
                s.KidsBackToNormal
            };
        }

        /// <summary>
        /// About, with an update button added when an update is waiting.
        /// </summary>
        public static string[] About(UiStrings s, bool updateAvailable)
        {
            if (!updateAvailable)
            {
                return KidsCopy.GrownUpsAbout(s);
            }

            // The update button sits between the about text and the way back, one word more than
            // the plain About.
            return new string[] { "Contoso Studio", s.KidsAbout, s.KidsUpdate, s.KidsBackToNormal };
        }

        /// <summary>
        /// The grown-ups Language page: Ukrainian, English, the system's
        /// language and the way back.
        /// </summary>
        public static string[] Language(UiStrings s)
        {
            return new string[]
            {
                s.LanguageUkrainian,
                s.LanguageEnglish,
                s.LanguageSystem,
                s.KidsBackToNormal
            };
        }
    }
}

using System;

namespace MelleVel.App.Logic
{
    /// <summary>Which sidebar item is lit for a given page. One page, one section.</summary>
    public static class GrownUpsNavigation
    {
        public static GrownUpsSection SectionOf(GrownUpsPage page)
        {
            switch (page)
            {
                case GrownUpsPage.Library:
                case GrownUpsPage.Item:
                    return GrownUpsSection.Library;
                case GrownUpsPage.Preferences:
                case GrownUpsPage.Trails:
                case GrownUpsPage.ResetWarning:
                    return GrownUpsSection.Preferences;
                case GrownUpsPage.Privacy:
                    return GrownUpsSection.Privacy;
                case GrownUpsPage.About:
                case GrownUpsPage.Limits:
                    return GrownUpsSection.About;
                case GrownUpsPage.Language:
                    return GrownUpsSection.Language;
                default:
                    // A page with no section throws, so a new page has to be added here before it
                    // can be shown.
                    throw new ArgumentOutOfRangeException(nameof(page));
            }
        }

        /// <summary>Reopening a section lands on its overview, not on wherever it had been left.</summary>
        public static GrownUpsPage LandingPage(GrownUpsSection section)
        {
            switch (section)
            {
                case GrownUpsSection.Library:
                    return GrownUpsPage.Library;
                case GrownUpsSection.Preferences:
                    return GrownUpsPage.Preferences;
                case GrownUpsSection.Privacy:
                    return GrownUpsPage.Privacy;
                case GrownUpsSection.About:
                    return GrownUpsPage.About;
                case GrownUpsSection.Language:
                    return GrownUpsPage.Language;
                default:
                    throw new ArgumentOutOfRangeException(nameof(section));
            }
        }

        /// <summary>Where a detail page steps back to, or null for an overview, which has no parent.</summary>
        public static GrownUpsPage? Parent(GrownUpsPage page)
        {
            switch (page)
            {
                case GrownUpsPage.Item:
                    return GrownUpsPage.Library;
                case GrownUpsPage.Trails:
                case GrownUpsPage.ResetWarning:
                    return GrownUpsPage.Preferences;
                case GrownUpsPage.Limits:
                    return GrownUpsPage.About;
                default:
                    return null;
            }
        }

        /// <summary>Levels below its landing page, for saying how far away a page is.</summary>
        public static int Depth(GrownUpsPage page)
        {
            // There is only one level below a landing page, so depth is only ever 0 or 1.
            return Parent(page) == null ? 0 : 1;
        }

        /// <summary>
        /// Whether moving between two pages is moving forward.
        ///
        /// Between sections, going to a later section counts as forward; within one section,
        /// going deeper or staying on the same level does.
        /// </summary>
        public static bool IsForward(GrownUpsPage from, GrownUpsPage to)
        {
            var fromSection = (int)SectionOf(from);
            var toSection = (int)SectionOf(to);
            // Comparing sections relies on the order of the GrownUpsSection values; renumbering
            // them changes which way the page transition goes.
            return toSection != fromSection ? toSection > fromSection : Depth(to) >= Depth(from);
        }
    }
}

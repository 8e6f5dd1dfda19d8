namespace MelleVel.App.Logic
{
    using System;
    using MelleVel.Core;
    using MelleVel.Core.Library;
    using MelleVel.Core.Links;

    /// <summary>
    /// What the dual pair's own card is being asked to do right now.
    /// </summary>
    /// <remarks>
    /// The card has an Arrow box and a Hand box. A role the pair does
    /// not have starts unchecked and cannot be checked.
    ///
    /// At least one box stays checked: unchecking the last checked
    /// box does nothing.
    /// </remarks>
    public sealed class RoleChoice
    {
        private RoleChoice(bool hasArrow, bool hasHand, bool arrow, bool hand)
        {
            this.HasArrow = hasArrow;
            this.HasHand = hasHand;
            this.Arrow = arrow;
            this.Hand = hand;
        }

        public bool HasArrow { get; }

        public bool HasHand { get; }

        public bool Arrow { get; }

        public bool Hand { get; }

        /// <summary>
        /// True when unchecking the arrow would empty the card.
        /// </summary>
        public bool ArrowIsLast => this.Arrow && !this.Hand;

        public bool HandIsLast => this.Hand && !this.Arrow;

        /// <summary>True when at least one role is checked.</summary>
        public bool CanApply => this.Arrow || this.Hand;

        /// <summary>
        /// Every role that exists starts checked.
        /// </summary>
        public static RoleChoice For(bool hasArrow, bool hasHand)
        {
            // The checked flags start equal to the has-flags, so a pair with neither role starts
            // with CanApply false and nothing can be checked.
            return new RoleChoice(hasArrow, hasHand, hasArrow, hasHand);
        }

        /// <summary>
        /// The choice an entry's own card opens with: every role the
        /// entry has, all checked, so the default tap is a full apply.
        /// </summary>
        public static RoleChoice For(LibraryEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            return For(
                entry.Cursors.ContainsKey(CursorRole.Arrow),
                entry.Cursors.ContainsKey(CursorRole.Hand));
        }

        /// <summary>
        /// Unchecking the last box, or checking a role that does not
        /// exist, is refused and the choice comes back unchanged.
        /// </summary>
        public RoleChoice WithArrow(bool on)
        {
            // Refused in three cases: no change, checking a role the pair lacks, or unchecking
            // while Hand is already off, which would leave no box checked.
            if (on == this.Arrow || (on && !this.HasArrow) || (!on && !this.Hand))
            {
                return this;
            }

            return new RoleChoice(this.HasArrow, this.HasHand, on, this.Hand);
        }

        public RoleChoice WithHand(bool on)
        {
            // Mirrors WithArrow with the roles swapped.
            if (on == this.Hand || (on && !this.HasHand) || (!on && !this.Arrow))
            {
                return this;
            }

            return new RoleChoice(this.HasArrow, this.HasHand, this.Arrow, on);
        }

        /// <summary>
        /// Which SetRoles call the apply should make.
        /// </summary>
        public ApplyMode Mode
        {
            get
            {
                if (this.Arrow && this.Hand)
                {
                    return ApplyMode.Both;
                }

                // Only reached when at most one box is checked; with neither checked it answers
                // Hand, so callers test CanApply first.
                return this.Arrow ? ApplyMode.Arrow : ApplyMode.Hand;
            }
        }
    }
}

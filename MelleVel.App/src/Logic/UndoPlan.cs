using System;
using System.Collections.Generic;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Computes what undoing an apply or a restore must do: whether the previous scheme is
    /// brought back, and which library cards are applied again for the roles they still own.
    /// </summary>
    public sealed class UndoPlan
    {
        private UndoPlan(bool restorePrevious, IReadOnlyList<ReapplyStep> reapply, bool exact)
        {
            RestorePrevious = restorePrevious;
            Reapply = reapply;
            IsExact = exact;
        }

        /// <summary>Nothing to undo.</summary>
        public static UndoPlan None { get; } = new UndoPlan(false, Array.Empty<ReapplyStep>(), true);

        public bool RestorePrevious { get; }

        public IReadOnlyList<ReapplyStep> Reapply { get; }

        /// <summary>
        /// False when a role that has to be put back belongs to a card that is no longer in
        /// the library, so the cursors cannot be returned exactly.
        /// </summary>
        public bool IsExact { get; }

        public bool IsEmpty
        {
            get { return !RestorePrevious && Reapply.Count == 0; }
        }

        /// <summary>
        /// The plan for undoing an apply of <paramref name="appliedRoles"/>: each applied role
        /// goes back to the card that owned it, or to the previous scheme when no card in the
        /// library owned it.
        /// </summary>
        public static UndoPlan ForApply(SchemeStatus before, IReadOnlyCollection<CursorRole> appliedRoles, ICollection<long> libraryIds)
        {
            if (appliedRoles == null)
            {
                throw new ArgumentNullException("appliedRoles");
            }
            if (libraryIds == null)
            {
                throw new ArgumentNullException("libraryIds");
            }
            if (appliedRoles.Count == 0)
            {
                return None;
            }

            // When the earlier scheme was not ours, undo can only restore the previous scheme. No
            // earlier status at all still restores, but it is marked inexact.
            if (before == null || before.State == SchemeState.NotApplied)
            {
                return new UndoPlan(true, Array.Empty<ReapplyStep>(), before != null);
            }

            // An applied role that no card in the library owns can only come back through the
            // previous scheme.
            bool restorePrevious = false;
            bool exact = true;
            List<ReapplyStep> steps = new List<ReapplyStep>();
            // Maps each card id to its role list, so a card gets one step no matter how many roles
            // it owns.
            Dictionary<long, List<CursorRole>> byPair = new Dictionary<long, List<CursorRole>>();

            // Goes through the roles in scheme order, so the steps and their roles come out in a
            // stable order.
            foreach (CursorRole role in CursorRoles.SchemeOrder)
            {
                if (!Contains(appliedRoles, role))
                {
                    continue;
                }

                long? pair = OurPair(before, role);

                if (!pair.HasValue)
                {
                    // A role no card owned came from the previous scheme, so that scheme has to be
                    // restored.
                    restorePrevious = true;
                    continue;
                }

                if (!libraryIds.Contains(pair.Value))
                {
                    restorePrevious = true;
                    // The card that owned this role has left the library. The previous scheme
                    // stands in for it, so the result is not exact.
                    exact = false;
                    continue;
                }

                Add(steps, byPair, pair.Value, role);
            }

            if (restorePrevious)
            {
                // Restoring the previous scheme also resets the roles that were not applied,
                // so the cards that own them are applied again.
                foreach (CursorRole role in CursorRoles.SchemeOrder)
                {
                    if (Contains(appliedRoles, role))
                    {
                        continue;
                    }

                    long? pair = OurPair(before, role);
                    if (!pair.HasValue)
                    {
                        continue;
                    }

                    if (libraryIds.Contains(pair.Value))
                    {
                        Add(steps, byPair, pair.Value, role);
                    }
                    else
                    {
                        // This role's card is gone, and restoring the previous scheme will
                        // overwrite the role, so it cannot be put back.
                        exact = false;
                    }
                }
            }

            return new UndoPlan(restorePrevious, steps, exact);
        }

        /// <summary>
        /// The plan for undoing a restore: every role that a library card owned before is
        /// applied again from that card.
        /// </summary>
        public static UndoPlan ForRestore(SchemeStatus before, ICollection<long> libraryIds)
        {
            if (libraryIds == null)
            {
                throw new ArgumentNullException("libraryIds");
            }
            if (before == null || before.State == SchemeState.NotApplied)
            {
                return None;
            }

            List<ReapplyStep> steps = new List<ReapplyStep>();
            Dictionary<long, List<CursorRole>> byPair = new Dictionary<long, List<CursorRole>>();
            bool exact = true;

            foreach (CursorRole role in CursorRoles.SchemeOrder)
            {
                long? pair = OurPair(before, role);
                if (!pair.HasValue)
                {
                    continue;
                }

                if (!libraryIds.Contains(pair.Value))
                {
                    exact = false;
                    continue;
                }

                Add(steps, byPair, pair.Value, role);
            }

            // With no card left to reapply, undoing the restore has nothing to do.
            return steps.Count > 0 ? new UndoPlan(false, steps, exact) : None;
        }

        /// <summary>
        /// Whether the scheme is ours and every one of <paramref name="pairRoles"/> is held by
        /// the card <paramref name="pairId"/>.
        /// </summary>
        public static bool IsFullyApplied(SchemeStatus status, long pairId, IReadOnlyCollection<CursorRole> pairRoles)
        {
            if (pairRoles == null)
            {
                throw new ArgumentNullException("pairRoles");
            }

            // An empty role set never counts as fully applied.
            if (status == null || status.State != SchemeState.Ours || pairRoles.Count == 0)
            {
                return false;
            }

            foreach (CursorRole role in pairRoles)
            {
                long? ours = OurPair(status, role);

                if (!ours.HasValue || ours.Value != pairId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The card that owns a role, taken from the recorded id of an existing cursor file of
        /// ours. Anything that is not ours has no owner.
        /// </summary>
        public static long? OurPair(SchemeStatus status, CursorRole role)
        {
            if (status == null || status.State == SchemeState.NotApplied)
            {
                return null;
            }

            foreach (RoleStatus roleStatus in status.Roles)
            {
                // A role counts only if it is marked ours and its file is still on disk. A missing
                // file means there is no owner to go back to.
                if (roleStatus == null || roleStatus.Role != role || !roleStatus.IsOurs || !roleStatus.FileExists)
                {
                    continue;
                }

                // A zero or negative id is treated as no owner.
                if (roleStatus.PairId.HasValue && roleStatus.PairId.Value > 0)
                {
                    return roleStatus.PairId.Value;
                }
            }

            return null;
        }

        private static void Add(List<ReapplyStep> steps, Dictionary<long, List<CursorRole>> byPair, long pair, CursorRole role)
        {
            List<CursorRole> roles;

            if (!byPair.TryGetValue(pair, out roles))
            {
                roles = new List<CursorRole>();
                byPair.Add(pair, roles);
                // The step holds the same list object that later roles are added to, so roles
                // added afterwards still reach this step.
                steps.Add(new ReapplyStep(pair, roles));
            }

            if (!roles.Contains(role))
            {
                roles.Add(role);
            }
        }

        private static bool Contains(IReadOnlyCollection<CursorRole> roles, CursorRole role)
        {
            foreach (CursorRole item in roles)
            {
                if (item == role)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

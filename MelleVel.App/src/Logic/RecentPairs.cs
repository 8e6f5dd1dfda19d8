namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MelleVel.Core.Settings;

    /// <summary>
    /// Recently used cursors for Home. The row shows 4 at a time.
    /// </summary>
    public static class RecentPairs
    {
        public const int HomeRowSize = 4;

        /// <summary>The recent list with <paramref name="id"/> first.</summary>
        public static IReadOnlyList<long> Touch(
            IEnumerable<long> recent,
            long id,
            int max = AppSettings.MaxRecentPairs)
        {
            if (max <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(max));
            }

            // The touched id always goes first, even when it was already in the list; its later
            // copy is then skipped by the Contains check below.
            var list = new List<long> { id };
            if (recent != null)
            {
                foreach (long x in recent)
                {
                    // Caps the result at max, so with max 12 an incoming list of 20 keeps the new
                    // id plus the first 11 others.
                    if (list.Count >= max)
                    {
                        break;
                    }

                    // Duplicates in the saved list collapse to their first, newest position.
                    if (!list.Contains(x))
                    {
                        list.Add(x);
                    }
                }
            }

            return list;
        }

        public static IReadOnlyList<long> Forget(IEnumerable<long> recent, long id)
        {
            var list = new List<long>();
            if (recent == null)
            {
                return list;
            }

            foreach (long x in recent)
            {
                // Removes every copy of the id and also drops any duplicates the saved list
                // carried.
                if (x != id && !list.Contains(x))
                {
                    list.Add(x);
                }
            }

            return list;
        }

        /// <summary>
        /// The Home row, never more than <paramref name="count"/>. Order: the
        /// cursors in use right now, then recently used ones, then the rest of
        /// the library in its own order. Only cursors still in the library are
        /// shown, so anything shown here still exists.
        ///
        /// Not persisted: the page fills in bursts as icons arrive and must
        /// not rewrite settings.json on every burst.
        /// </summary>
        /// <param name="libraryOrder">
        /// Ids of the cursors kept on this computer, newest first: the same
        /// order the Library tab shows. This list decides what is shown; a
        /// <paramref name="recent"/> or <paramref name="appliedNow"/> id that
        /// is not in it is skipped.
        /// </param>
        /// <param name="recent">
        /// The saved recent list, newest first. May contain ids that have
        /// since been removed; those are skipped, not an error.
        /// </param>
        /// <param name="appliedNow">
        /// Ids of the cursors the system is using right now, in role order.
        /// Passed in rather than read off Settings so this stays a pure
        /// function.
        /// </param>
        /// <param name="count">
        /// How many to return. Zero or less returns an empty row.
        /// </param>
        public static IReadOnlyList<long> ForHome(
            IReadOnlyList<long> libraryOrder,
            IEnumerable<long> recent,
            IEnumerable<long> appliedNow,
            int count = HomeRowSize)
        {
            if (libraryOrder == null)
            {
                throw new ArgumentNullException(nameof(libraryOrder));
            }

            if (count <= 0)
            {
                return new long[0];
            }

            // A set, so each membership test is cheap however long the library is.
            var inLibrary = new HashSet<long>(libraryOrder);
            var row = new List<long>(count);

            // 1. What is in use right now, as long as it is still on this
            //    computer.
            foreach (long id in OrEmpty(appliedNow))
            {
                // Each step fills only what the earlier ones left; once the row holds count ids
                // every later Add returns at once.
                Add(id, count, inLibrary, row);
            }

            // 2. Recently used ones.
            foreach (long id in OrEmpty(recent))
            {
                Add(id, count, inLibrary, row);
            }

            // 3. Anything kept on this computer. A fresh install has an empty
            //    `recent` briefly, and the row must not be empty then either.
            foreach (long id in OrEmpty(libraryOrder))
            {
                // Library ids always pass the membership test, so the row comes up short only when
                // the library has fewer than count distinct cursors.
                Add(id, count, inLibrary, row);
            }

            return row;
        }

        private static IEnumerable<long> OrEmpty(IEnumerable<long> ids)
        {
            if (ids == null)
            {
                return new long[0];
            }

            return ids;
        }

        private static void Add(long id, int count, HashSet<long> inLibrary, List<long> row)
        {
            // Checked first so a full row never grows, whatever the later steps offer.
            if (row.Count >= count)
            {
                return;
            }

            // Not in the library: gone, skipped. Already in the row: skipped.
            if (!inLibrary.Contains(id) || row.Contains(id))
            {
                return;
            }

            row.Add(id);
        }
    }
}

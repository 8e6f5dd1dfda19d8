namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;
    using MelleVel.Core.Api;
    using MelleVel.Core.Library;

    /// <summary>
    /// Which saved pairs a library category and a search show, always in the library's own
    /// order (newest first).
    /// </summary>
    public static class LibraryFilter
    {
        /// <summary>How many more items one "Load more" shows.</summary>
        public const int PageSize = 20;

        /// <summary>
        /// Latest holds every pair; a collection holds its own pairs; Other (no collection id,
        /// not Latest) holds the pairs outside any collection.
        /// </summary>
        public static bool InCategory(LibraryEntry entry, long? collectionId, bool isLatest)
        {
            if (isLatest)
            {
                return true;
            }

            return collectionId.HasValue
                ? entry.Collection != null && entry.Collection.Id == collectionId.Value
                : entry.Collection == null;
        }

        /// <summary>
        /// A blank query matches everything. Otherwise every word of it must appear, in any
        /// case, in the name, the English name or the collection's name.
        /// </summary>
        public static bool Matches(LibraryEntry entry, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            string text = entry.Name + "\n" + entry.NameEn + "\n" + entry.Collection?.Name;
            foreach (string word in query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The collections the pairs belong to, each once, in the order first met.</summary>
        public static IReadOnlyList<CollectionInfo> Collections(IEnumerable<LibraryEntry> entries)
        {
            var result = new List<CollectionInfo>();
            var seen = new HashSet<long>();
            foreach (LibraryEntry entry in entries)
            {
                if (entry.Collection != null && seen.Add(entry.Collection.Id))
                {
                    result.Add(entry.Collection);
                }
            }

            return result;
        }
    }
}

using System;
using System.Collections.Generic;
using MelleVel.Core.Library;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Everything on disk, and what could not be read.
    /// </summary>
    public sealed class TrailLibraryListing
    {
        public TrailLibraryListing(
            IReadOnlyList<TrailLibraryEntry> entries,
            IReadOnlyList<LibraryProblem> problems)
        {
            // Both lists are required even when empty, so callers never have to check for null.
            Entries = entries ?? throw new ArgumentNullException(nameof(entries));
            Problems = problems ?? throw new ArgumentNullException(nameof(problems));
        }

        public IReadOnlyList<TrailLibraryEntry> Entries { get; }

        /// <summary>What could not be read.</summary>
        public IReadOnlyList<LibraryProblem> Problems { get; }
    }
}

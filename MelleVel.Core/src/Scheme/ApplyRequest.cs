using System;
using System.Collections.Generic;
using MelleVel.Core.Library;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// What to apply: a library entry, the roles it applies to and its art scale.
    /// </summary>
    public sealed class ApplyRequest
    {
        /// <summary>
        /// A request that applies the entry's delivered cursors to <paramref name="roles"/>, converted
        /// to <paramref name="artScale"/>.
        /// </summary>
        public ApplyRequest(LibraryEntry entry, IReadOnlyList<CursorRole> roles, double artScale)
        {
            // Null entry and roles are refused here, so code reading the properties never has to
            // check for null.
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            Roles = roles ?? throw new ArgumentNullException(nameof(roles));
            ArtScale = artScale;
        }

        /// <summary>The entry being applied.</summary>
        public LibraryEntry Entry { get; private set; }

        /// <summary>Which roles to apply.</summary>
        public IReadOnlyList<CursorRole> Roles { get; private set; }

        /// <summary>The art scale for every selected role.</summary>
        public double ArtScale { get; private set; }

        /// <summary>
        /// A history entry's cursor base size to restore; null leaves <c>CursorBaseSize</c> untouched.
        /// </summary>
        public int? CursorBaseSize { get; set; }

        /// <summary>
        /// Precomputed editor output, per role. Roles without an entry are rendered as usual.
        /// </summary>
        public IReadOnlyDictionary<CursorRole, CursorEdit> Edits { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme
{
    /// <summary>A read-only snapshot of whether and how MelleVel is applied.</summary>
    public sealed class SchemeStatus
    {
        /// <summary>Whether MelleVel is applied; see <see cref="SchemeState"/>.</summary>
        public SchemeState State { get; set; }

        /// <summary>Per-role effective state.</summary>
        public IReadOnlyList<RoleStatus> Roles { get; set; } = Array.Empty<RoleStatus>();

        /// <summary>
        /// Present (human-readable, no secrets) whenever the history exists but could not be read or
        /// decoded — the UI must show it instead of silently behaving as "no history".
        /// </summary>
        public string JournalProblem { get; set; }

        /// <summary>Whether restoring the previous values can proceed.</summary>
        public bool CanRestorePrevious { get; set; }

        /// <summary>Whether the per-user pending-reload marker is set (no cursor broadcast since).</summary>
        public bool ReloadPending { get; set; }
    }
}

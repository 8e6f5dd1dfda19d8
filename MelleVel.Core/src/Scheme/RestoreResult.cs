using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme
{
    /// <summary>One prior registry value as returned to a UI rendering component.</summary>
    public sealed class RestoredValue
    {
        /// <summary>The registry subkey the value lives in.</summary>
        public string SubKey { get; set; } = "";

        /// <summary>The exact Windows value name the entry recorded for this role.</summary>
        public string Name { get; set; } = "";

        /// <summary>What happened to this value.</summary>
        public string Action { get; set; } = "";

        /// <summary>Display-ready detail (diagnostic only when <c>Action</c> is <c>Failed</c>).</summary>
        public string Detail { get; set; }
    }

    /// <summary>The outcome of one cursor restoration.</summary>
    public sealed class RestoreResult
    {
        /// <summary>How the restoration ended; see <see cref="RestoreStatus"/>.</summary>
        public RestoreStatus Status { get; set; }

        /// <summary>
        /// True unless <c>Status</c> is <see cref="RestoreStatus.Failed"/> or <see cref="RestoreStatus.Busy"/>.
        /// </summary>
        public bool Succeeded
        {
            // Every status except Failed and Busy counts as success, including partial outcomes,
            // so a caller needing full success must check Status itself.
            get { return Status != RestoreStatus.Failed && Status != RestoreStatus.Busy; }
        }

        /// <summary>A short human summary of the outcome.</summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// What happened to each recorded value.
        /// </summary>
        public IReadOnlyList<RestoredValue> Values { get; set; } = Array.Empty<RestoredValue>();

        /// <summary>
        /// Present whenever the journal was skipped as unsafe — whether it held unrecognised text or
        /// could not be decoded at all.
        /// </summary>
        public string JournalProblem { get; set; }
    }
}

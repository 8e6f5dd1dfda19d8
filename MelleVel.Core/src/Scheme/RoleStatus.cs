namespace MelleVel.Core.Scheme
{
    /// <summary>One scheme role's effective registry state. No secrets or personal paths.</summary>
    public sealed class RoleStatus
    {
        /// <summary>The scheme role this value was examined for.</summary>
        public CursorRole Role { get; set; }

        /// <summary>
        /// True when the effective value is an absolute path inside the data root.
        /// </summary>
        public bool IsOurs { get; set; }

        /// <summary>Whether that exact file still exists on disk.</summary>
        public bool FileExists { get; set; }

        /// <summary>
        /// The journal entry id, present when the journal records this value under this role.
        /// </summary>
        public long? PairId { get; set; }

        /// <summary>The recorded human name of the design pair, when <see cref="PairId"/> is present.</summary>
        public string PairName { get; set; }

        /// <summary>The journaled file name for this role, when known.</summary>
        public string File { get; set; }
    }
}

using System.Diagnostics.CodeAnalysis;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Per-value restore verdicts.
    /// </summary>
    public static class RestoreActions
    {
        /// <summary>The backed-up value was put back.</summary>
        public const string Restored = "restored";
        /// <summary>The value was deleted.</summary>
        public const string Deleted = "deleted";
        /// <summary>The user had changed the value, so it was kept.</summary>
        public const string KeptUserChange = "kept-user-change";
        /// <summary>The value was reset to default.</summary>
        public const string ResetToDefault = "reset-to-default";
        /// <summary>The value could not be restored.</summary>
        public const string Failed = "failed";
    }

    /// <summary>Terminal result of one restore pass</summary>
    public enum RestoreStatus
    {
        /// <summary>Every value was restored.</summary>
        Restored = 0,
        /// <summary>Nothing exists to restore.</summary>
        NothingToRestore,
        /// <summary>
        /// At least one value was not restored.
        /// </summary>
        PartiallyRestored,
        /// <summary>
        /// The pass itself could not run.
        /// </summary>
        Failed,
        /// <summary>
        /// Busy is presumably returned when the mutation lock cannot be acquired; it is separate
        /// from Failed so that callers can retry.
        /// </summary>
        Busy
    }

    /// <summary>
    /// Load verdict of a journal.
    /// </summary>
    public enum JournalLoadStatus
    {
        /// <summary>
        /// Missing is zero, so an unset verdict means there is no journal rather than a journal
        /// that loaded.
        /// </summary>
        Missing = 0,
        Ok,
        Corrupt
    }

    /// <summary>Detected scheme state.</summary>
    public enum SchemeState
    {
        NotApplied = 0,
        Ours,
        PartiallyReplaced,
        Replaced,
        FilesMissing,
        Interrupted
    }

    /// <summary>Per-value lifecycle persisted for recovery.</summary>
    public enum JournalState
    {
        /// <summary>
        /// A value still marked Pending after a crash marks an apply pass that did not finish.
        /// </summary>
        Pending = 0,
        Applied
    }
}

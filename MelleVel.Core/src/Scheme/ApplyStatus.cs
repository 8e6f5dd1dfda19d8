namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Result classes of the cursor-application pass.
    /// </summary>
    public enum ApplyStatus
    {
        /// <summary>
        /// Applied is zero, so a default ApplyStatus reads as success.
        /// </summary>
        Applied = 0,
        InvalidRequest,
        SourceError,
        VerificationFailed,
        StorageError,
        RegistryError,
        Busy
    }
}

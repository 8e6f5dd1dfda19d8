namespace MelleVel.Core.Library
{
    /// <summary>Outcome of one download/update attempt.</summary>
    public enum PairDownloadStatus
    {
        /// <summary>
        /// Stored being zero means a default value reads as success.
        /// </summary>
        Stored = 0,
        NetworkError,
        Blocked,
        IntegrityError,
        InvalidImage,
        StorageError
    }
}

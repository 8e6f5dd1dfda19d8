namespace MelleVel.Core.Library
{
    /// <summary>
    /// Revalidation outcome shown next to a pair.
    /// </summary>
    public enum PairOrigin
    {
        /// <summary>Served online.</summary>
        Online = 0,
        /// <summary>The last network attempt could not reach the API.</summary>
        LibraryOffline,
        /// <summary>The API reported the pair as removed.</summary>
        LibraryRemovedOnline,
        /// <summary>No interpretation yet.</summary>
        None
    }
}

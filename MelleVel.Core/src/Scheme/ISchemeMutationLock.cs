using System;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Serialises activity that changes the cursor scheme state.
    /// </summary>
    public interface ISchemeMutationLock
    {
        /// <summary>
        /// Waits up to <paramref name="timeout"/> for exclusive ownership.
        /// </summary>
        IDisposable TryAcquire(TimeSpan timeout);
    }
}

namespace MelleVel.Core
{
    /// <summary>
    /// The clock that reads real time, always in UTC —
    /// <c>DateTimeOffset.UtcNow</c>, never the local clock.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// UtcNow carries a zero offset, so values from this clock compare with stored UTC times
        /// without any conversion.
        /// </summary>
        public System.DateTimeOffset UtcNow => System.DateTimeOffset.UtcNow;
    }
}

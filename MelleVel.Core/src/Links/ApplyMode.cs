namespace MelleVel.Core.Links
{
    /// <summary>Which cursors an applied pair sets.</summary>
    public enum ApplyMode
    {
        /// <summary>Sets both <c>Arrow</c> and <c>Hand</c> (the default).</summary>
        Both = 0,
        /// <summary>Sets only <c>Arrow</c>.</summary>
        Arrow,
        /// <summary>Sets only <c>Hand</c>.</summary>
        Hand
    }
}

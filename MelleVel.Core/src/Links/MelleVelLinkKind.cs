namespace MelleVel.Core.Links
{
    /// <summary>Kind of action a link asks for.</summary>
    public enum MelleVelLinkKind
    {
        /// <summary>No cursor action – opens the desktop UI.</summary>
        Open = 0,
        /// <summary>Applies a pair.</summary>
        ApplyPair,
        /// <summary>Applies a trail.</summary>
        ApplyTrail,
        /// <summary>Turns the trail off.</summary>
        TrailOff,
        /// <summary>Restores the previous cursors.</summary>
        Restore,
        /// <summary>Adds a pair.</summary>
        AddPair,
        /// <summary>An unrecognised action.</summary>
        UnknownVerb
    }
}

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Origin of a trail start request.
    /// </summary>
    public enum TrailStartOrigin
    {
        /// <summary>Started from a link.</summary>
        Link = 0,
        /// <summary>Started from the desktop app.</summary>
        App,
        /// <summary>Started by the host.</summary>
        Host,
        /// <summary>Turned on again by the desktop app, as the saved desired state asks.</summary>
        StartupRestore
    }
}

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// Tri-state for each trail policy input.
    /// </summary>
    public enum PolicySetting
    {
        /// <summary>
        /// NotConfigured is zero, so unset inputs default to having no policy opinion.
        /// </summary>
        NotConfigured = 0,
        Enabled,
        Disabled
    }
}

namespace MelleVel.Windows
{
    /// <summary>Where the per-user Run value points, relative to a given exe.</summary>
    public enum AutostartState
    {
        NotRegistered,
        RegisteredForOtherExe,
        RegisteredForThisExe,
    }
}

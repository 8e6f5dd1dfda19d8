namespace MelleVel.Windows
{
    /// <summary>Where the mellevel:// open command points, relative to a given exe.</summary>
    public enum ProtocolRegistrationState
    {
        NotRegistered,
        RegisteredForOtherExe,
        RegisteredForThisExe,
    }
}

namespace MelleVel;

/// <summary>
/// Machine-hive reads. Deliberately a separate seam from <see cref="IUserRegistry"/>.
/// Strictly read-only.
/// </summary>
public interface IMachineRegistryReader
{
    /// <summary>
    /// Kept apart from the user hive so no code can write to machine settings through it.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<RegValue> ReadValues(string subKey);
    RegValue ReadValue(string subKey, string name);
}

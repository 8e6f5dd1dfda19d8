namespace MelleVel;

/// <summary>
/// User-hive reads and writes go through this seam. Strings in and out.
/// </summary>
public interface IUserRegistry
{
    bool KeyExists(string subKey);
    System.Collections.Generic.IReadOnlyList<RegValue> ReadValues(string subKey);
    RegValue ReadValue(string subKey, string name);
    /// <summary>
    /// The RegValue carries both its own name and its kind.
    /// </summary>
    void SetValue(string subKey, RegValue value);
    void DeleteValue(string subKey, string name);

    /// <summary>
    /// Deletes the key and all descendants.
    /// </summary>
    void DeleteKeyTree(string subKey);
}

namespace MelleVel;

/// <summary>
/// The exposed subset of registry value kinds. Values map 1:1 to
/// Microsoft.Win32.RegistryValueKind.
/// </summary>
public enum RegValueKind
{
    /// <summary>
    /// The numbers must match RegistryValueKind, because values are cast directly between the two.
    /// </summary>
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11,
}

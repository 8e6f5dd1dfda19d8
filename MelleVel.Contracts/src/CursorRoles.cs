using System;
using System.Collections.Generic;

namespace MelleVel;

/// <summary>
/// Canonical role names and their Windows registry spelling. Role identity is the registry
/// value name under HKCU\Control Panel\Cursors. Scheme order: 17 roles.
/// </summary>
public static class CursorRoles
{
    /// <summary>17-role extended scheme order.</summary>
    public static readonly IReadOnlyList<CursorRole> SchemeOrder = new[]
    {
        CursorRole.Arrow, CursorRole.Help, CursorRole.AppStarting, CursorRole.Wait, CursorRole.Crosshair,
        CursorRole.IBeam, CursorRole.NWPen, CursorRole.No, CursorRole.SizeNS, CursorRole.SizeWE,
        CursorRole.SizeNWSE, CursorRole.SizeNESW, CursorRole.SizeAll, CursorRole.UpArrow, CursorRole.Hand,
        CursorRole.Pin, CursorRole.Person,
    };

    /// <summary>Windows registry value name for a role (identity under HKCU Control Panel\\Cursors).</summary>
    public static string RegistryValueName(CursorRole role) => role.ToString();

    /// <summary>API key spelling: lowercased enum name.</summary>
    public static string ApiKey(CursorRole role) => role.ToString().ToLowerInvariant();

    /// <summary>Inverse of ApiKey, case-sensitive; false for null/empty/unknown.</summary>
    public static bool TryFromApiKey(string? key, out CursorRole role)
    {
        // Arrow is only a placeholder for the out parameter; callers must check the return value.
        role = CursorRole.Arrow;
        if (string.IsNullOrEmpty(key)) return false;
        // Only roles listed in SchemeOrder can be found, so a new enum member must be added there
        // too.
        foreach (var r in SchemeOrder)
        {
            // Ordinal comparison makes "Arrow" fail while "arrow" succeeds.
            if (string.Equals(ApiKey(r), key, StringComparison.Ordinal)) { role = r; return true; }
        }
        return false;
    }
}

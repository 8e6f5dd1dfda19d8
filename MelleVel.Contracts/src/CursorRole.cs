namespace MelleVel;

/// <summary>
/// A pointer role. Each name is the value name under HKCU\Control Panel\Cursors, in
/// <see cref="CursorRoles.SchemeOrder"/> order.
/// </summary>
public enum CursorRole
{
    Arrow, Help, AppStarting, Wait, Crosshair, IBeam, NWPen, No, SizeNS, SizeWE,
    SizeNWSE, SizeNESW, SizeAll, UpArrow, Hand, Pin, Person,
}

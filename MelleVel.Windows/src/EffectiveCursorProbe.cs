using System;
using System.Collections.Generic;

namespace MelleVel.Windows
{
    /// <summary>
    /// Measures the cursor Windows currently shows for a role: its shared system cursor
    /// (LoadCursor with a standard IDC_ id). Never returns null; a role Windows has no cursor
    /// for, or one that cannot be measured, reports Available = false.
    /// </summary>
    public sealed class EffectiveCursorProbe : IEffectiveCursorProbe
    {
        private static readonly Dictionary<CursorRole, int> CursorIds = new Dictionary<CursorRole, int>
        {
            { CursorRole.Arrow, 32512 },
            { CursorRole.IBeam, 32513 },
            { CursorRole.Wait, 32514 },
            { CursorRole.Crosshair, 32515 },
            { CursorRole.UpArrow, 32516 },
            { CursorRole.NWPen, 32631 },
            { CursorRole.SizeNWSE, 32642 },
            { CursorRole.SizeNESW, 32643 },
            { CursorRole.SizeWE, 32644 },
            { CursorRole.SizeNS, 32645 },
            { CursorRole.SizeAll, 32646 },
            { CursorRole.No, 32648 },
            { CursorRole.Hand, 32649 },
            { CursorRole.AppStarting, 32650 },
            { CursorRole.Help, 32651 },
            { CursorRole.Pin, 32671 },
            { CursorRole.Person, 32672 },
        };

        public EffectiveCursorInfo Probe(CursorRole role)
        {
            var info = new EffectiveCursorInfo();
            if (!CursorIds.TryGetValue(role, out var id)) return info;
            // The shared system cursor belongs to Windows and is not destroyed here.
            var cursor = NativeMethods.LoadCursor(IntPtr.Zero, new IntPtr(id));
            if (cursor == IntPtr.Zero) return info;
            if (NativeMethods.TryMeasureCursor(cursor, out var width, out _, out _, out _))
            {
                info.Available = true;
                info.Width = width;
            }
            return info;
        }
    }
}

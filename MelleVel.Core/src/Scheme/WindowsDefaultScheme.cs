using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Windows' own delivered <c>Windows Aero</c> cursor values: read from the machine's scheme list
    /// when possible, otherwise built in as expandable <c>%SystemRoot%\cursors\aero_*</c> values with
    /// empty slots for the precision and text roles.
    /// </summary>
    public sealed class WindowsDefaultScheme
    {
        /// <summary>The literal, unexpanded folder the built-in values point into, so a restore is
        /// byte-identical wherever it runs.</summary>
        private const string CursorsDirectory = "%SystemRoot%\\cursors\\";

        private readonly Dictionary<CursorRole, RegValue> _values;

        private WindowsDefaultScheme(Dictionary<CursorRole, RegValue> values, bool fromRegistry)
        {
            _values = values;
            FromRegistry = fromRegistry;
        }

        /// <summary>True when the Windows default scheme as a whole could be read from the live machine.</summary>
        public bool FromRegistry { get; private set; }

        /// <summary>The Windows-shaped incoming value for <paramref name="role"/> — always present.</summary>
        public RegValue ValueFor(CursorRole role)
        {
            // A clone is returned so callers cannot change the shared defaults.
            return RegValues.Clone(_values[role]);
        }

        /// <summary>The delivered expand-string defaults, always available and locale-independent.</summary>
        public static WindowsDefaultScheme BuiltIn()
        {
            var files = new Dictionary<CursorRole, string>
            {
                { CursorRole.Arrow, "aero_arrow.cur" },
                { CursorRole.Help, "aero_helpsel.cur" },
                { CursorRole.AppStarting, "aero_working.ani" },
                { CursorRole.Wait, "aero_busy.ani" },
                { CursorRole.Crosshair, "" },
                { CursorRole.IBeam, "" },
                { CursorRole.NWPen, "aero_pen.cur" },
                { CursorRole.No, "aero_unavail.cur" },
                { CursorRole.SizeNS, "aero_ns.cur" },
                { CursorRole.SizeWE, "aero_ew.cur" },
                { CursorRole.SizeNWSE, "aero_nwse.cur" },
                { CursorRole.SizeNESW, "aero_nesw.cur" },
                { CursorRole.SizeAll, "aero_move.cur" },
                { CursorRole.UpArrow, "aero_up.cur" },
                { CursorRole.Hand, "aero_link.cur" },
                { CursorRole.Pin, "aero_pin.cur" },
                { CursorRole.Person, "aero_person.cur" },
            };
            var values = new Dictionary<CursorRole, RegValue>();
            foreach (var role in CursorRoles.SchemeOrder)
            {
                var file = files[role];
                // Precision and Text get an empty expand-string rather than a path, matching the
                // scheme's empty slots for them.
                values[role] = RegValue.ExpandSz(CursorRoles.RegistryValueName(role),
                    file.Length == 0 ? "" : CursorsDirectory + file);
            }
            return new WindowsDefaultScheme(values, false);
        }

        /// <summary>
        /// Reads HKLM's delivered scheme out of <paramref name="machineRegistry"/>: the whole
        /// <c>Windows Aero</c> value when it is present and plausible, otherwise the built-in expand-string
        /// defaults. Never throws for a missing value.
        /// </summary>
        public static WindowsDefaultScheme Read(IMachineRegistryReader machineRegistry)
        {
            if (machineRegistry == null)
            {
                return BuiltIn();
            }
            RegValue schemesValue;
            try
            {
                schemesValue = machineRegistry.ReadValue(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Control Panel\\Cursors\\Schemes", "Windows Aero");
            }
            // Broad recovery is for ordinary environment faults only; an OutOfMemoryException keeps
            // unwinding.
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                return BuiltIn();
            }

            var text = RegValues.TextOf(schemesValue);
            // The length cap matches SchemeString.MaxLength, so an oversized machine value falls
            // back to the built-in defaults rather than being parsed.
            if (string.IsNullOrEmpty(text) || text.Length > SchemeString.MaxLength)
            {
                return BuiltIn();
            }
            var parts = SchemeString.Split(text);
            // An empty first slot means there is no usable scheme here.
            if (parts[CursorRole.Arrow].Length == 0)
            {
                return BuiltIn();
            }
            var values = new Dictionary<CursorRole, RegValue>();
            foreach (var role in CursorRoles.SchemeOrder)
            {
                // The machine value's kind is kept (Sz or ExpandSz), so any unexpanded %variables%
                // stay exactly as Windows stored them.
                values[role] = new RegValue { Name = CursorRoles.RegistryValueName(role), Kind = schemesValue.Kind, Text = parts[role] };
            }
            return new WindowsDefaultScheme(values, true);
        }
    }
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using MelleVel.Core.Scheme;

namespace MelleVel.Windows
{
    /// <summary>
    /// Loads a written .cur file with the Windows loader (LoadImage) at one requested size and
    /// reports the size and hotspot it came out with, together with the CursorBaseSize in force.
    /// </summary>
    public sealed class CursorFileVerifier : ICursorFileVerifier
    {
        private readonly IUserRegistry _registry;

        public CursorFileVerifier(IUserRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public CursorFileCheck Verify(string path, int size)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var check = new CursorFileCheck { RequestedSize = size, CursorBaseSize = ReadBaseSize() };

            var cursor = NativeMethods.LoadImage(IntPtr.Zero, path, NativeMethods.IMAGE_CURSOR, size, size, NativeMethods.LR_LOADFROMFILE);
            if (cursor == IntPtr.Zero)
            {
                check.Error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return check;
            }
            try
            {
                if (!NativeMethods.TryMeasureCursor(cursor, out var width, out var height, out var x, out var y))
                {
                    check.Error = "the loaded cursor could not be measured";
                    return check;
                }
                check.Loaded = true;
                check.Width = width;
                check.Height = height;
                check.HotspotX = x;
                check.HotspotY = y;
                return check;
            }
            finally
            {
                NativeMethods.DestroyCursor(cursor);
            }
        }

        // 32 when the value is absent, not a number, or outside the 32..256 Windows accepts.
        private int ReadBaseSize()
        {
            var value = _registry.ReadValue(CursorRegistryPaths.UserCursorsKey, CursorRegistryPaths.CursorBaseSizeValue);
            if (value == null || value.Kind != RegValueKind.DWord || value.Number == null) return 32;
            var size = value.Number.Value;
            return size >= 32 && size <= 256 ? (int)size : 32;
        }
    }
}

using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MelleVel.Windows
{
    /// <summary>
    /// Makes Windows reload the cursor scheme from HKCU\Control Panel\Cursors
    /// (SystemParametersInfo SPI_SETCURSORS) and tells the other windows of the change.
    /// </summary>
    public sealed class SystemCursorReloader : ISystemCursorReloader
    {
        /// <exception cref="Win32Exception">Windows refused the reload.</exception>
        public void ReloadSystemCursors()
        {
            if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_SETCURSORS, 0, System.IntPtr.Zero, NativeMethods.SPIF_SENDCHANGE))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}

/*
 * Runs the helper's visible side on one UI thread. Run creates a click-through layered window over
 * the virtual screen, installs a global low-level mouse hook and registers for session and
 * display-power notifications, then pumps messages until Quit. A 250 ms poll timer hands what
 * Windows reports to TrailHostState and follows its effect and pause. A 15 ms frame timer, started
 * by mouse input and stopped when the effect idles or pauses, steps a TrailFrameDriver and pushes
 * the changed rectangle to the window. Ticks, messages and menu actions all run through Guard,
 * which records the first exception and ends the loop so that Run rethrows it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MelleVel.Core.Trails;
using MelleVel.Trails;

namespace MelleVel.TrailHost;

/// <summary>
/// The helper's Windows part: a click-through, topmost, layered window over the virtual screen fed
/// by a low-level mouse hook, the tray icon, and what Windows reports for pausing. Frames run only
/// while the pointer moves or the effect still has something to show; the decisions are
/// <see cref="TrailHostState"/>'s.
/// </summary>
internal sealed unsafe class TrailOverlay : NativeWindow, IDisposable
{
    /// <summary>
    /// Posted by the stop-event wait and the token callback, which may run on other threads, so
    /// that the stop itself is handled on the window thread.
    /// </summary>
    private const int WmStop = 0x8000 + 1; // WM_APP + 1
    private const int WmDisplayChange = 0x007E, WmPowerBroadcast = 0x0218, WmSessionChange = 0x02B1;
    private static Guid _displayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47"); // GUID_CONSOLE_DISPLAY_STATE

    private readonly TrailHostState _state;
    private readonly TrailHostOptions _options;
    private readonly WaitHandle _stop;
    private readonly CancellationToken _token;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer _frame = new() { Interval = 15 };
    /// <summary>
    /// Kept in a field for the overlay's life. Native code holds only a pointer to this delegate,
    /// and a delegate that nothing managed references could be collected while the hook still calls
    /// it.
    /// </summary>
    private readonly Native.LowLevelMouseProc _hookProc;
    private IntPtr _hook, _power, _dc, _bitmap, _oldBitmap;
    private RegisteredWaitHandle? _stopWait;
    private CancellationTokenRegistration _tokenWait;
    private NotifyIcon? _tray;
    private TrailSurface? _surface;
    private TrailFrameDriver? _driver;
    private ITrailEffect? _effect;
    /// <summary>
    /// The first exception caught by Guard. Run rethrows it, with its original stack, after the
    /// message loop ends.
    /// </summary>
    private ExceptionDispatchInfo? _failure;
    /// <summary>
    /// The hook writes the pointer position, button state, events and wheel. Frame reads them on
    /// the same thread and resets the events and wheel after each use, so each frame sees only what
    /// happened since the previous one.
    /// </summary>
    private int _x, _y;
    private bool _leftDown, _locked, _displayOff, _paused, _quit;
    private TrailInputEvents _events;
    private double _wheel, _last, _movedAt;

    public TrailOverlay(TrailHostState state, TrailHostOptions options, WaitHandle stop, CancellationToken token)
    {
        _state = state;
        _options = options;
        _stop = stop;
        _token = token;
        _hookProc = OnMouse;
        _poll.Tick += (_, _) => Guard(Poll);
        _frame.Tick += (_, _) => Guard(Frame);
    }

    /// <summary>Physical pixels for the window and the hook; returns the effect scale (system DPI / 96).</summary>
    public static double PrepareDpi()
    {
        // If the newer awareness call is refused or missing from user32, the process falls back to
        // system DPI awareness.
        try { if (!Native.SetProcessDpiAwarenessContext(new IntPtr(-4))) Native.SetProcessDPIAware(); }
        catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
        // Example: a 144 DPI system gives 1.5; a zero reply or a missing export gives 1.
        try { uint dpi = Native.GetDpiForSystem(); return dpi > 0 ? dpi / 96.0 : 1.0; }
        catch (EntryPointNotFoundException) { return 1.0; }
    }

    public void Run()
    {
        // Makes handler exceptions propagate out of the message loop. The call throws once a
        // window exists on this thread, and the catch then leaves the current mode.
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException); }
        catch (InvalidOperationException) { }
        // Layered plus transparent lets clicks pass through the window. Tool window and
        // no-activate keep it off the taskbar and out of focus.
        CreateHandle(new CreateParams
        {
            Caption = "MelleVel trail",
            Style = unchecked((int)0x80000000), // WS_POPUP
            // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST
            ExStyle = 0x00080000 | 0x00000020 | 0x00000080 | 0x08000000 | 0x00000008,
        });
        // Built before the window is shown, so the first Present already sets the full
        // virtual-screen size and position.
        BuildSurface();
        Native.ShowWindow(Handle, 4); // SW_SHOWNOACTIVATE
        // Thread id 0 makes the hook global. A low-level hook's callbacks arrive through this
        // thread's message loop, so Application.Run must keep pumping for input to flow.
        _hook = Native.SetWindowsHookEx(14, _hookProc, Native.GetModuleHandle(null), 0); // WH_MOUSE_LL
        if (_hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        Native.WTSRegisterSessionNotification(Handle, 0);
        _power = Native.RegisterPowerSettingNotification(Handle, ref _displayState, 0);
        IntPtr window = Handle;
        // The wait fires once, on a pool thread, and only posts WmStop. The handle is copied into
        // a local so that thread never touches the window object.
        _stopWait = ThreadPool.RegisterWaitForSingleObject(_stop, (_, _) => Native.PostMessage(window, WmStop, IntPtr.Zero, IntPtr.Zero), null, -1, true);
        _tokenWait = _token.Register(() => Native.PostMessage(window, WmStop, IntPtr.Zero, IntPtr.Zero));
        if (_options.ShowTrayIcon) ShowTray();
        _poll.Start();
        // The first poll runs at once. If it already ends the helper, for example because the
        // trail is off, the message loop is skipped.
        Guard(Poll);
        if (!_quit) Application.Run();
        _failure?.Throw();
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WmStop:
                // StopRequested records why the helper ends before Quit. Returning here keeps this
                // private message from the default handler.
                Guard(() => { _state.StopRequested(); Quit(); });
                return;
            case WmDisplayChange:
                // A monitor or resolution change rebuilds the DIB at the new virtual-screen size
                // and rebinds the driver.
                Guard(BuildSurface);
                break;
            case WmSessionChange:
                if ((int)m.WParam == 7) _locked = true;       // WTS_SESSION_LOCK
                else if ((int)m.WParam == 8) _locked = false; // WTS_SESSION_UNLOCK
                // Polling at once turns a lock into a pause without waiting for the next tick.
                Guard(Poll);
                break;
            case WmPowerBroadcast when (int)m.WParam == 0x8013: // PBT_POWERSETTINGCHANGE
                // The setting's value follows its 16-byte GUID and 4-byte length. A zero value
                // sets the display-off pause.
                _displayOff = Marshal.ReadInt32(m.LParam, 20) == 0;
                Guard(Poll);
                break;
        }
        base.WndProc(ref m);
    }

    private void Poll()
    {
        if (_quit) return;
        // False means TrailHostState has chosen an exit reason, so the helper quits.
        if (!_state.Poll(WindowsPause(), AnimationsEnabled())) { Quit(); return; }
        // Compared by reference: TrailHostState creates a new effect object for each preset
        // change. The new driver starts on a cleared surface.
        if (_state.Effect != _effect)
        {
            _effect = _state.Effect;
            _driver = new TrailFrameDriver(_effect!, _surface!);
            ClearAll();
        }
        bool paused = _state.Pause != TrailPauseReason.None;
        // Entering a pause stops frames and wipes the trail once. Leaving it starts nothing here;
        // the next hook event in OnMouse restarts the frames.
        if (paused && !_paused) { _frame.Stop(); ClearAll(); }
        _paused = paused;
    }

    private void Frame()
    {
        if (_driver is null || _effect is null || _paused) { _frame.Stop(); return; }
        // OnMouse sets _last when it restarts the timer, so the first frame after a rest gets a
        // small dt, not the length of the rest.
        double now = _clock.Elapsed.TotalSeconds, dt = now - _last;
        _last = now;
        var input = new TrailInput2(new TrailInput(now, _x, _y, CursorVisible(), _leftDown), _events, _wheel);
        _events = TrailInputEvents.None;
        _wheel = 0;
        // Only the part of the dirty area that lies on the virtual screen is presented; an empty
        // result skips the window update.
        PixelRect dirty = _driver.Step(input, dt).Intersect(_surface!.ScreenBounds);
        if (!dirty.IsEmpty) Present(dirty);
        // The clock stops while the mouse rests and nothing is left to animate.
        if (_effect.IsIdle && now - _movedAt > 0.25) _frame.Stop();
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // A negative code must go to the next hook untouched. Any other message, moves included,
        // updates the position and can restart frames.
        if (code >= 0)
        {
            var info = (Native.MSLLHOOKSTRUCT*)data;
            switch ((int)message)
            {
                case 0x0201: _leftDown = true; break;                                           // WM_LBUTTONDOWN
                case 0x0202: _leftDown = false; _events |= TrailInputEvents.LeftRelease; break; // WM_LBUTTONUP
                case 0x0205: _events |= TrailInputEvents.RightRelease; break;                   // WM_RBUTTONUP
                // The signed high word of mouseData counts 120 per notch: +240 adds 2.0 and −120
                // adds −1.0, summed until the next frame.
                case 0x020A: _events |= TrailInputEvents.Wheel; _wheel += (short)(info->mouseData >> 16) / 120.0; break; // WM_MOUSEWHEEL
            }
            _x = info->x;
            _y = info->y;
            _movedAt = _clock.Elapsed.TotalSeconds;
            if (!_frame.Enabled && !_paused && _driver != null && !_quit)
            {
                _last = _movedAt;
                _frame.Start();
            }
        }
        // Every event is passed on, so the overlay never swallows input.
        return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    /// <summary>The pause Windows reports now, in the order the reasons are checked.</summary>
    private TrailPauseReason WindowsPause()
    {
        if (_locked) return TrailPauseReason.SessionLocked;
        if (_displayOff) return TrailPauseReason.DisplayOff;
        if (SystemInformation.TerminalServerSession) return TrailPauseReason.RemoteSession;
        // A non-zero result means the state could not be read, and the fullscreen and presentation
        // checks are skipped.
        if (Native.SHQueryUserNotificationState(out int notification) == 0)
        {
            if (notification is 2 or 3) return TrailPauseReason.Fullscreen; // QUNS_BUSY, QUNS_RUNNING_D3D_FULL_SCREEN
            if (notification == 4) return TrailPauseReason.Presentation;    // QUNS_PRESENTATION_MODE
        }
        if (SystemInformation.HighContrast) return TrailPauseReason.HighContrast;
        if (Native.GetSystemPowerStatus(out Native.SYSTEM_POWER_STATUS power) && power.SystemStatusFlag == 1) return TrailPauseReason.BatterySaver;
        if (!CursorVisible()) return TrailPauseReason.CursorHidden;
        return TrailPauseReason.None;
    }

    private static bool AnimationsEnabled()
    {
        int enabled = 1;
        // If the setting cannot be read, animations count as enabled.
        return !Native.SystemParametersInfo(0x1042, 0, ref enabled, 0) || enabled != 0; // SPI_GETCLIENTAREAANIMATION
    }

    private static bool CursorVisible()
    {
        var info = new Native.CURSORINFO { cbSize = sizeof(Native.CURSORINFO) };
        // If the cursor state cannot be read, the cursor counts as visible, so the CursorHidden
        // pause stays off.
        return !Native.GetCursorInfo(ref info) || (info.flags & 1) != 0; // CURSOR_SHOWING
    }

    /// <summary>A 32-bit top-down DIB over the whole virtual screen, wrapped as the trail surface.</summary>
    private void BuildSurface()
    {
        Rectangle screen = SystemInformation.VirtualScreen;
        // The old DIB and surface are released first, because this runs again on every display
        // change.
        ReleaseSurface();
        _dc = Native.CreateCompatibleDC(IntPtr.Zero);
        // The negative height makes rows top-down, so row 0 is the top of the virtual screen and
        // the stride is width × 4 bytes.
        var header = new Native.BITMAPINFOHEADER { biSize = sizeof(Native.BITMAPINFOHEADER), biWidth = screen.Width, biHeight = -screen.Height, biPlanes = 1, biBitCount = 32 };
        _bitmap = Native.CreateDIBSection(_dc, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
        if (_bitmap == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        _oldBitmap = Native.SelectObject(_dc, _bitmap);
        _surface = TrailSurface.Wrap(bits, screen.Width, screen.Height, screen.Width * 4);
        // The virtual screen can start at negative coordinates when monitors sit left of or above
        // the primary. The origin maps screen points to surface pixels.
        _surface.OriginX = screen.X;
        _surface.OriginY = screen.Y;
        Native.SetWindowPos(Handle, new IntPtr(-1), screen.X, screen.Y, screen.Width, screen.Height, 0x0010); // HWND_TOPMOST, SWP_NOACTIVATE
        if (_effect != null) _driver = new TrailFrameDriver(_effect, _surface);
        Present(_surface.ScreenBounds);
    }

    private void ClearAll()
    {
        if (_surface is null) return;
        _surface.ClearAll();
        Present(_surface.ScreenBounds);
    }

    /// <summary>Hands the window the surface, telling it only <paramref name="dirty"/> changed.</summary>
    private void Present(PixelRect dirty)
    {
        TrailSurface surface = _surface!;
        // Finishes pending GDI work before the window reads the DIB.
        Native.GdiFlush();
        var destination = new Native.POINT { x = surface.OriginX, y = surface.OriginY };
        var size = new Native.SIZE { cx = surface.Width, cy = surface.Height };
        var source = new Native.POINT();
        // With AC_SRC_ALPHA the window blends by each pixel's own alpha and reads the colour as
        // premultiplied.
        var blend = new Native.BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 }; // AC_SRC_OVER, AC_SRC_ALPHA
        // Converts screen coordinates to surface coordinates. With the origin at (−1920, 0), a
        // dirty left edge at −1900 becomes 20.
        var rect = new Native.RECT { left = dirty.X - surface.OriginX, top = dirty.Y - surface.OriginY, right = dirty.Right - surface.OriginX, bottom = dirty.Bottom - surface.OriginY };
        var info = new Native.UPDATELAYEREDWINDOWINFO
        {
            cbSize = sizeof(Native.UPDATELAYEREDWINDOWINFO), pptDst = &destination, psize = &size, hdcSrc = _dc,
            pptSrc = &source, pblend = &blend, dwFlags = 2, prcDirty = &rect, // ULW_ALPHA
        };
        Native.UpdateLayeredWindowIndirect(Handle, ref info);
    }

    private void ShowTray()
    {
        // The labels are Ukrainian only when the chosen or current UI language is "uk"; any other
        // language gets English.
        bool uk = string.Equals(_options.UiLanguage ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "uk", StringComparison.OrdinalIgnoreCase);
        string exe = Process.GetCurrentProcess().MainModule!.FileName;
        var menu = new ContextMenuStrip();
        // The labels of the app's KidsCopy.TrayMenu.
        menu.Items.Add(uk ? "Пауза 1 год" : "Pause 1 hour", null, (_, _) => Guard(() => { _state.PauseForAnHour(); Poll(); }));
        menu.Items.Add(uk ? "Вимкнути слід" : "Turn trail off", null, (_, _) => Guard(() => { _state.TurnOff(); Poll(); }));
        menu.Items.Add(uk ? "Відкрити" : "Open", null, (_, _) => Guard(() => { using (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })) { } }));
        _tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(exe) ?? SystemIcons.Application, Text = "MelleVel", ContextMenuStrip = menu, Visible = true };
    }

    /// <summary>
    /// The first exception is kept and later ones are dropped, since the loop is already ending.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            _failure ??= ExceptionDispatchInfo.Capture(e);
            Quit();
        }
    }

    /// <summary>
    /// Repeated calls return at once. The first stops both timers and ends Application.Run on this
    /// thread.
    /// </summary>
    private void Quit()
    {
        if (_quit) return;
        _quit = true;
        _poll.Stop();
        _frame.Stop();
        Application.ExitThread();
    }

    /// <summary>
    /// Disposes the surface before the DIB it wraps. It selects the original bitmap back so the DIB
    /// is no longer selected when deleted. A zero DC means nothing is held.
    /// </summary>
    private void ReleaseSurface()
    {
        _surface?.Dispose();
        _surface = null;
        if (_dc == IntPtr.Zero) return;
        Native.SelectObject(_dc, _oldBitmap);
        Native.DeleteObject(_bitmap);
        Native.DeleteDC(_dc);
        _dc = _bitmap = IntPtr.Zero;
    }

    /// <summary>
    /// Releases roughly in reverse of Run: timers and waits first, then the hook, notifications,
    /// window, tray icon and DIB.
    /// </summary>
    public void Dispose()
    {
        _poll.Dispose();
        _frame.Dispose();
        _stopWait?.Unregister(null);
        _tokenWait.Dispose();
        if (_hook != IntPtr.Zero) Native.UnhookWindowsHookEx(_hook);
        if (_power != IntPtr.Zero) Native.UnregisterPowerSettingNotification(_power);
        if (Handle != IntPtr.Zero) { Native.WTSUnRegisterSessionNotification(Handle); DestroyHandle(); }
        if (_tray != null) { _tray.Visible = false; _tray.ContextMenuStrip?.Dispose(); _tray.Dispose(); }
        ReleaseSurface();
    }

    private static class Native
    {
        public delegate IntPtr LowLevelMouseProc(int code, IntPtr message, IntPtr data);

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] public struct SIZE { public int cx, cy; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        [StructLayout(LayoutKind.Sequential)] public struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public IntPtr extraInfo; }
        [StructLayout(LayoutKind.Sequential)] public struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public POINT position; }
        [StructLayout(LayoutKind.Sequential)] public struct SYSTEM_POWER_STATUS { public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
        /// <summary>
        /// Present points these fields at its own locals, which are valid only for that call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UPDATELAYEREDWINDOWINFO { public int cbSize; public IntPtr hdcDst; public POINT* pptDst; public SIZE* psize; public IntPtr hdcSrc; public POINT* pptSrc; public int crKey; public BLENDFUNCTION* pblend; public int dwFlags; public RECT* prcDirty; }

        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")] public static extern bool UpdateLayeredWindowIndirect(IntPtr window, ref UPDATELAYEREDWINDOWINFO info);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);
        [DllImport("user32.dll")] public static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);
        [DllImport("user32.dll")] public static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern uint GetDpiForSystem();
        [DllImport("wtsapi32.dll")] public static extern bool WTSRegisterSessionNotification(IntPtr window, int flags);
        [DllImport("wtsapi32.dll")] public static extern bool WTSUnRegisterSessionNotification(IntPtr window);
        [DllImport("shell32.dll")] public static extern int SHQueryUserNotificationState(out int state);
        [DllImport("kernel32.dll")] public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string? name);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool GdiFlush();
    }
}

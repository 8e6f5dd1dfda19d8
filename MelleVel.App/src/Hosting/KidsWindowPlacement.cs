using System;
using System.Windows;
using System.Windows.Interop;
using MelleVel.App.Logic;

namespace MelleVel.App.Hosting
{
    // Kids-window placement. The pure size and
    // position calculation is in CardPlacement; this host only moves WPF un-virtualised
    // windows via CardNativeMethods and responds when their content size changes.
    internal sealed class KidsWindowPlacement
    {
        private readonly Window _window;
        private readonly KidsWindowAnchor _anchor;
        private readonly Window _owner;
        private MonitorArea _area;
        /// <summary>
        /// True only while our own MoveTo runs, so LocationChanged can tell our moves from the
        /// user's.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// Once set, automatic placement stops until Reset clears it.
        /// </summary>
        private bool _userMoved;

        private KidsWindowPlacement(Window window, KidsWindowAnchor anchor, Window owner)
        {
            _window = window;
            _anchor = anchor;
            _owner = owner;
            // Manual startup location stops WPF from positioning the window before
            // OnSourceInitialized moves it.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.SourceInitialized += (s, e) => OnSourceInitialized();
            // The page's content size is known only after first layout; a toggle
            // that shows/hides the event panel changes it, and the window follows.
            window.SizeChanged += (s, e) => Place();
            // A DPI transition can only resize the WINDOW, never add
            // pixels to the monitor's work area — so a card measured against the
            // departed monitor's maximum is too tall for the new one and the
            // DWM-clamped move parks its bottom edge past the taskbar. Re-derive
            // the maximum from the new monitor first; the SizeChanged that the
            // new maximum causes then repositions it.
            window.DpiChanged += (s, e) =>
            {
                // Only the limits are updated here; the move happens in Place, through the
                // SizeChanged the new limits cause.
                _area = Target();
                ApplyWorkAreaLimit();
            };
            window.LocationChanged += (s, e) =>
            {
                // A LocationChanged outside our own move is the person moving the card.
                if (!_placing && window.IsVisible && window.IsLoaded)
                    _userMoved = true;
            };
        }

        public static KidsWindowPlacement Attach(Window window, KidsWindowAnchor anchor,
            Window owner = null)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            return new KidsWindowPlacement(window, anchor, owner);
        }

        public void Reset()
        {
            _userMoved = false;
            _area = Target();
            ApplyWorkAreaLimit();
            Place();
        }

        private MonitorArea Target()
        {
            // OverOwner without an owner falls back to the pointer's monitor, as Compute falls
            // back to centring.
            return _anchor == KidsWindowAnchor.OverOwner && _owner != null
                ? CardNativeMethods.MonitorOf(_owner)
                : CardNativeMethods.PointerMonitor();
        }

        // A card taller than its work area can compute a target top ABOVE the
        // taskbar edge on a multi-monitor desktop and the un-virtualised move
        // then parks it half below the screen. MaxHeight keeps the
        // authored size out of reach of that overflow.
        private void ApplyWorkAreaLimit()
        {
            // An empty work area would give a zero or negative limit and collapse the window, so
            // the limits are left unchanged.
            if (_area.Work.Height <= 0)
                return;
            _window.MaxHeight =
                CardPlacement.MaxCardHeightDip(_area.Work, _area.Scale);
            // Keep a widened card inside the same target monitor.
            _window.MaxWidth =
                CardPlacement.MaxCardWidthDip(_area.Work, _area.Scale);
        }

        private void OnSourceInitialized()
        {
            _area = Target();
            ApplyWorkAreaLimit();
            var hwnd = new WindowInteropHelper(_window).Handle;
            var work = _area.Work;
            // An unset (NaN) Width or Height uses 520 by 560 DIPs; at a scale of 1.5 that is 780
            // by 840 pixels.
            int width = CardPlacement.ToPixels(
                double.IsNaN(_window.Width) ? 520d : _window.Width, _area.Scale);
            int height = CardPlacement.ToPixels(
                double.IsNaN(_window.Height) ? 560d : _window.Height, _area.Scale);
            var target = Compute(work, width, height);
            Move(hwnd, target);
        }

        private void Place()
        {
            if (_userMoved)
                return;
            var hwnd = new WindowInteropHelper(_window).Handle;
            var bounds = CardNativeMethods.WindowBounds(hwnd);
            // No handle yet or an unmeasured window means there is nothing to place.
            if (bounds == null || bounds.Value.Width <= 0)
                return;
            var work = _area.Work;
            // An empty cached area means OnSourceInitialized has not run yet, so the monitor is
            // resolved here.
            if (work.Width <= 0)
                _area = Target();
            Move(hwnd, Compute(_area.Work, bounds.Value.Width, bounds.Value.Height));
        }

        private ScreenRect Compute(ScreenRect work, int width, int height)
        {
            switch (_anchor)
            {
                case KidsWindowAnchor.OverOwner:
                    var ownerBounds = _owner == null
                        ? null
                        : CardNativeMethods.WindowBounds(
                            new WindowInteropHelper(_owner).Handle);
                    return ownerBounds == null
                        ? CardPlacement.Center(work, width, height)
                        : CardPlacement.CenterOver(ownerBounds.Value, work, width, height);
                case KidsWindowAnchor.PointerMonitorBottomRight:
                    // The 16 DIP margin is scaled to pixels like the window size; at a scale of 2
                    // it is 32 px.
                    return CardPlacement.BottomRight(work, width, height,
                        CardPlacement.ToPixels(CardPlacement.ToastInsetDip, _area.Scale));
                default:
                    return CardPlacement.Center(work, width, height);
            }
        }

        private void Move(IntPtr hwnd, ScreenRect target)
        {
            _placing = true;
            try
            {
                CardNativeMethods.MoveTo(hwnd, target.Left, target.Top);
            }
            finally
            {
                // The finally block clears the flag even if MoveTo throws, otherwise every later
                // user move would be missed.
                _placing = false;
            }
        }
    }
}

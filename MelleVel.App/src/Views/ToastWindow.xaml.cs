/*
 * Shows one toast at a time in a non-activating window at the bottom right of the pointer's
 * display, holding at most one waiting toast. A new toast during a visible one starts the exit
 * animation. OnExitDone then either enters the waiting toast or closes the window. Hover, keyboard
 * focus and Escape are only reported through events, so the owner's timer decides when HideToast
 * runs.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Hosting;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views;

/// <summary>Why the toast timer is paused.</summary>
internal sealed class ToastPauseEventArgs : EventArgs
{
    public ToastPauseEventArgs(ToastPause reason, bool paused)
    {
        Reason = reason;
        Paused = paused;
    }

    public ToastPause Reason { get; }
    public bool Paused { get; }
}

/// <summary>Transient confirmation toast; non-activating, bottom corner of the pointer's display.</summary>
internal partial class ToastWindow : Window
{
    private readonly KidsWindowPlacement _placement;
    private ToastViewModel? _current;
    /// <summary>
    /// Holds one pending toast. A newer ShowToast overwrites it, so toasts in between are never
    /// shown.
    /// </summary>
    private ToastViewModel? _next;
    /// <summary>
    /// _hiding marks a running exit animation. _closing is set once Closing fires, after which
    /// ShowToast does nothing and OnExitDone does not call Close again.
    /// </summary>
    private bool _hiding, _closing;

    public ToastWindow()
    {
        InitializeComponent();
        _placement = KidsWindowPlacement.Attach(this, KidsWindowAnchor.PointerMonitorBottomRight);
        // Made non-activating once the native handle exists, so showing a toast does not take
        // focus from other windows.
        SourceInitialized += (_, _) => CardNativeMethods.MakeNonActivating(this);
        MouseEnter += (_, _) => PauseChanged?.Invoke(this, new(ToastPause.Hover, true));
        MouseLeave += (_, _) => PauseChanged?.Invoke(this, new(ToastPause.Hover, false));
        IsKeyboardFocusWithinChanged += (_, e) => PauseChanged?.Invoke(this, new(ToastPause.Focus, (bool)e.NewValue));
        Closing += (_, _) => _closing = true;
    }

    /// <summary>Pause state changed by hover or keyboard focus.</summary>
    public event EventHandler<ToastPauseEventArgs>? PauseChanged;

    /// <summary>Escape pressed while a toast is shown; the owner decides what to do.</summary>
    public event EventHandler<int>? DismissRequested;

    /// <summary>The toast currently displayed, if any.</summary>
    public int? CurrentId => _current?.Id;

    public void ShowToast(ToastViewModel toast)
    {
        if (toast is null)
        {
            throw new ArgumentNullException(nameof(toast));
        }
        if (_closing)
        {
            return;
        }
        // For the first toast, content is set before Show so the window appears with it.
        if (!IsVisible)
        {
            Enter(toast);
            Show();
        }
        else if (_current is null || _hiding)
        {
            // Exit animation in flight: its completion picks this up; never overlap.
            _next = toast;
        }
        else
        {
            _next = toast;
            _hiding = true;
            KidsMotion.PlayToastExit(Toast, OnExitDone);
        }
    }

    public void HideToast(int id)
    {
        // Ignores stale ids, such as a toast already replaced, and repeated hides during an exit.
        if (_current is null || _current.Id != id || _hiding)
        {
            return;
        }
        _hiding = true;
        KidsMotion.PlayToastExit(Toast, OnExitDone);
    }

    protected override void OnKeyDown(KeyEventArgs? e)
    {
        base.OnKeyDown(e);
        if (e is null || e.Handled || e.Key != Key.Escape || _current is null)
        {
            return;
        }
        e.Handled = true;
        // Only reports the current id; whether to hide is left to the listener.
        DismissRequested?.Invoke(this, _current.Id);
    }

    private void OnExitDone()
    {
        _hiding = false;
        var next = _next;
        _next = null;
        if (next is null)
        {
            _current = null;
            if (!_closing)
            {
                Close();
            }
        }
        else
        {
            Enter(next);
            _placement.Reset();
        }
    }

    private void Enter(ToastViewModel toast)
    {
        _current = toast;
        DataContext = toast;
        // The window title and automation name give screen readers the app name and the toast
        // text.
        Title = toast.S.AppName;
        AutomationProperties.SetName(this, toast.Text);
        KidsMotion.PlayToastEnter(Toast);
        // Deferred: a live region added together with its content is often not announced.
        Dispatcher.BeginInvoke(Announce, DispatcherPriority.Loaded);
    }

    private void Announce()
    {
        // Skips the work when no automation client listens for live region changes.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }
        // Reuses Status's existing automation peer or creates one.
        var peer = UIElementAutomationPeer.FromElement(Status) ?? UIElementAutomationPeer.CreatePeerForElement(Status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}

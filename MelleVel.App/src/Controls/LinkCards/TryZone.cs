using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelleVel.App.Controls.LinkCards;

// A "try it here" pad. While the pointer is over it, the pad shows its own
// arrow cursor and HandTarget shows a hand cursor. Leaving restores whatever
// cursors were there before. Both cursors are decoded from cursor file bytes.
internal sealed class TryZone : ToggleButton
{
    /// <summary>
    /// Changing either byte array rebuilds both cursors.
    /// </summary>
    public static readonly DependencyProperty ArrowCursorDataProperty = DependencyProperty.Register(
        nameof(ArrowCursorData), typeof(byte[]), typeof(TryZone), new FrameworkPropertyMetadata(null,
            (d, e) => ((TryZone)d).Rebuild()));

    public static readonly DependencyProperty HandCursorDataProperty = DependencyProperty.Register(
        nameof(HandCursorData), typeof(byte[]), typeof(TryZone), new FrameworkPropertyMetadata(null,
            (d, e) => ((TryZone)d).Rebuild()));

    public static readonly DependencyProperty HandTargetProperty = DependencyProperty.Register(
        nameof(HandTarget), typeof(FrameworkElement), typeof(TryZone));

    private Cursor? _arrow;
    private Cursor? _hand;
    private Cursor? _previousOwn;
    private Cursor? _previousHand;
    private bool _inside;
    private Window? _window;

    public TryZone()
    {
        Loaded += (s, e) =>
        {
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.Deactivated += OnWindowDeactivated;
            }

            // Rebuild on load covers bytes set before the zone was in the tree, or after an unload
            // disposed the cursors.
            Rebuild();
        };

        // A control can leave the tree with the pointer inside it; put the
        // cursors back and release the decoded cursors.
        Unloaded += (s, e) =>
        {
            if (_window is not null)
            {
                _window.Deactivated -= OnWindowDeactivated;
            }

            _window = null;
            // Leave must run before the dispose, so the disposed cursors are no longer assigned
            // anywhere.
            Leave();
            DisposeCursors();
        };
    }

    // Cursor file bytes; null or empty leaves the plain pointer.
    public byte[]? ArrowCursorData
    {
        get => (byte[]?)GetValue(ArrowCursorDataProperty);
        set => SetValue(ArrowCursorDataProperty, value);
    }

    public byte[]? HandCursorData
    {
        get => (byte[]?)GetValue(HandCursorDataProperty);
        set => SetValue(HandCursorDataProperty, value);
    }

    // The element that shows the hand cursor while the pointer is inside.
    public FrameworkElement? HandTarget
    {
        get => (FrameworkElement?)GetValue(HandTargetProperty);
        set => SetValue(HandTargetProperty, value);
    }

    // True while the pointer is over the zone with the cursors applied.
    public bool IsTrying => _inside;

    protected override void OnMouseEnter(MouseEventArgs? e)
    {
        base.OnMouseEnter(e);
        Enter();
    }

    protected override void OnMouseLeave(MouseEventArgs? e)
    {
        base.OnMouseLeave(e);
        Leave();
    }

    // Only keyboard activation toggles; a mouse press is ignored.
    protected override void OnToggle()
    {
        // Mouse activation never toggles; only the most recent input being the keyboard lets base
        // run.
        if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
        {
            base.OnToggle();
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        IsChecked = false;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Leave();
        IsChecked = false;
    }

    private void Enter()
    {
        // Without this guard a second enter would save the zone's own arrow as the cursor to
        // restore.
        if (_inside)
        {
            return;
        }

        _inside = true;
        _previousOwn = Cursor;
        // With no arrow decoded, the zone's own cursor is left as it was.
        if (_arrow is not null)
        {
            Cursor = _arrow;
        }

        var target = HandTarget;
        if (target is not null)
        {
            _previousHand = target.Cursor;
            // The hand target always gets a hand: the decoded one, or the system hand when none
            // decoded.
            target.Cursor = _hand ?? Cursors.Hand;
        }
    }

    private void Leave()
    {
        if (!_inside)
        {
            return;
        }

        _inside = false;
        Cursor = _previousOwn;
        var target = HandTarget;
        if (target is not null)
        {
            // Restores the cursor saved on enter even if HandTarget was swapped for another
            // element meanwhile.
            target.Cursor = _previousHand;
        }

        _previousOwn = null;
        _previousHand = null;
    }

    // The bytes can arrive late, after the pointer has already entered.
    // Re-entering applies the new cursors straight away.
    private void Rebuild()
    {
        var wasInside = _inside;
        Leave();
        DisposeCursors();
        _arrow = Create(ArrowCursorData);
        _hand = Create(HandCursorData);
        // Requires both: the pointer was inside before, and is still over the zone now.
        if (wasInside && IsMouseOver)
        {
            Enter();
        }
    }

    private void DisposeCursors()
    {
        _arrow?.Dispose();
        _hand?.Dispose();
        _arrow = null;
        _hand = null;
    }

    private static Cursor? Create(byte[]? data)
    {
        if (data is null || data.Length == 0)
        {
            return null;
        }

        try
        {
            // The stream is disposed on return; the Cursor is built before that happens.
            using var stream = new MemoryStream(data, writable: false);
            return new Cursor(stream);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or Win32Exception or ArgumentException or InvalidOperationException)
        {
            // Bytes WPF rejects leave the plain pointer.
            return null;
        }
    }
}

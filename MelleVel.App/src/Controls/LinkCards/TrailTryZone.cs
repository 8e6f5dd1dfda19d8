using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelleVel.App.Controls.LinkCards;

/// <summary>
/// A toggle button that forwards pointer moves over itself to a trail target as normalized 0..1
/// coordinates, and ends the session on leave, unload or window deactivation.
/// </summary>
internal sealed class TrailTryZone : ToggleButton
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(FrameworkElement), typeof(TrailTryZone));

    // The target may not exist yet when the zone loads, and which element owns
    // it can change later, so it cannot be resolved once at load. The zone
    // checks Target first, then this, then searches the nearest enclosing
    // panel for whichever ITrailTryTarget is real right now.
    public static readonly DependencyProperty AlternateTargetProperty = DependencyProperty.Register(
        nameof(AlternateTarget), typeof(FrameworkElement), typeof(TrailTryZone));

    private Window? _window;

    public TrailTryZone()
    {
        // The window is only reachable once loaded; a zone never loaded never hooks deactivation.
        Loaded += (s, e) =>
        {
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.Deactivated += OnWindowDeactivated;
            }
        };

        // Unhooking here keeps the window from holding the zone alive after it leaves the tree.
        Unloaded += (s, e) =>
        {
            if (_window is not null)
            {
                _window.Deactivated -= OnWindowDeactivated;
            }

            _window = null;
            // Release runs after the window is dropped so a session cut short by unloading still
            // tells the target the pointer left.
            Release();
        };
    }

    public FrameworkElement? Target
    {
        get => (FrameworkElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public FrameworkElement? AlternateTarget
    {
        get => (FrameworkElement?)GetValue(AlternateTargetProperty);
        set => SetValue(AlternateTargetProperty, value);
    }

    // True once a pointer session has started on the target.
    public bool IsTrying { get; private set; }

    /// <summary>
    /// Resolved afresh on every use rather than cached, because targets can appear, hide or change
    /// owner between calls.
    /// </summary>
    private ITrailTryTarget? Current
    {
        get
        {
            var visible = Visible(Target) ?? Visible(AlternateTarget);
            if (visible is not null)
            {
                return visible;
            }

            ITrailTryTarget? first = null;
            // A visible target found by the search wins; otherwise the first one met is kept as
            // the fallback.
            foreach (var target in Search(VisualParentOfCard()))
            {
                first ??= target;
                if (target is FrameworkElement element && element.IsVisible)
                {
                    return target;
                }
            }

            // Nothing visible: fall back to whatever target exists at all so a
            // session started while it was visible can still be released.
            return first ?? Target as ITrailTryTarget ?? AlternateTarget as ITrailTryTarget;
        }
    }

    /// <summary>
    /// Returns null for an element that is not a trail target as well as for one that is hidden.
    /// </summary>
    private static ITrailTryTarget? Visible(FrameworkElement? element)
    {
        if (element is not ITrailTryTarget target || !element.IsVisible)
        {
            return null;
        }

        return target;
    }

    /// <summary>
    /// Walks at most four levels up and stops at the first Panel; if none is met, the ancestor
    /// reached after four steps (or null) is searched instead.
    /// </summary>
    private DependencyObject? VisualParentOfCard()
    {
        DependencyObject? current = this;
        for (var i = 0; current is not null && i < 4; i++)
        {
            current = VisualTreeHelper.GetParent(current);
            if (current is Panel)
            {
                return current;
            }
        }

        return current;
    }

    /// <summary>
    /// Depth-first and lazy: a parent is yielded before its descendants, and the walk stops as soon
    /// as the caller returns.
    /// </summary>
    private static IEnumerable<ITrailTryTarget> Search(DependencyObject? root)
    {
        if (root is null)
        {
            yield break;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ITrailTryTarget target)
            {
                yield return target;
            }

            foreach (var nested in Search(child))
            {
                yield return nested;
            }
        }
    }

    // Sweeps the pointer across the target in steps, from the left edge to
    // the given horizontal fraction at the given height.
    internal void SimulatePointer(double fractionX, double fractionY)
    {
        var target = Current;
        if (target is null)
        {
            return;
        }

        IsTrying = true;
        // Out-of-range fractions are clamped, so 1.5 sweeps to the right edge like 1.
        var x = Clamp(fractionX);
        var y = Clamp(fractionY);
        const int stepCount = 26;
        for (var step = 1; step <= stepCount; step++)
        {
            // With x = 0.5, step 13 sends 0.25 and step 26 sends 0.5; the first point is x/26,
            // never exactly 0.
            target.TryPointerAt(x * step / stepCount, y);
        }
    }

    // Every move on the zone becomes a gesture on its Target — the effect stays decorative, the zone stays ordinary.
    protected override void OnMouseMove(MouseEventArgs? e)
    {
        base.OnMouseMove(e);
        if (e is null)
        {
            return;
        }

        var width = ActualWidth;
        var height = ActualHeight;
        // Before layout the size is zero, and dividing by it would give infinite or NaN fractions.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var target = Current;
        if (target is null)
        {
            return;
        }

        var position = e.GetPosition(this);
        IsTrying = true;
        // On a zone 200 wide, a pointer at x = 50 sends 0.25; positions outside the zone while
        // captured clamp to 0 or 1.
        target.TryPointerAt(Clamp(position.X / width), Clamp(position.Y / height));
    }

    protected override void OnMouseLeave(MouseEventArgs? e)
    {
        base.OnMouseLeave(e);
        Release();
    }

    // Only keyboard activation toggles; it also plays the target's demonstration.
    protected override void OnToggle()
    {
        // A mouse click reaches here too; returning without calling base leaves IsChecked
        // unchanged.
        if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
        {
            return;
        }

        base.OnToggle();
        Current?.PlayDemonstration();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        IsChecked = false;
    }

    /// <summary>
    /// NaN compares false both ways and passes through unchanged.
    /// </summary>
    private static double Clamp(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Release();
        IsChecked = false;
    }

    /// <summary>
    /// Guarded so TryPointerLeft is sent once per session, however many leave paths fire.
    /// </summary>
    private void Release()
    {
        if (!IsTrying)
        {
            return;
        }

        IsTrying = false;
        Current?.TryPointerLeft();
    }
}

/*
 * Defines the attached properties that kids controls and their templates read: brushes, corner
 * radius, icon settings, elevation, a preview state, and a radio-group keyboard mode. Most of them
 * only store a value with a default, and the preview state also runs KidsMotion.ApplyPreview
 * whenever it changes. Turning RadioGroupNavigation on for a Panel attaches two static handlers.
 * The key handler moves the check and focus among the panel's enabled, visible radio children,
 * wrapping at the ends. The focus handler sends focus that enters the group from outside to the
 * checked radio.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelleVel.App.Controls.Kids;

/// <summary>
/// Attached visual state driven by <see cref="KidsButton"/> and
/// <see cref="MediaChoiceControl"/>. Every property declares its baseline in the
/// metadata; the template binds each property once and the values flow from here
/// afterward.
/// </summary>
internal static class KidsVisual
{
    /// <summary>
    /// Each brush property is registered through Brush below with a null default, so reading one
    /// returns null until a style, template or element sets a value.
    /// </summary>
    public static readonly DependencyProperty HoverBackgroundProperty =
        Brush("HoverBackground");

    public static Brush? GetHoverBackground(DependencyObject d) =>
        (Brush?)d.GetValue(HoverBackgroundProperty);

    public static void SetHoverBackground(DependencyObject d, Brush? value) =>
        d.SetValue(HoverBackgroundProperty, value);

    public static readonly DependencyProperty HoverBorderBrushProperty =
        Brush("HoverBorderBrush");

    public static Brush? GetHoverBorderBrush(DependencyObject d) =>
        (Brush?)d.GetValue(HoverBorderBrushProperty);

    public static void SetHoverBorderBrush(DependencyObject d, Brush? value) =>
        d.SetValue(HoverBorderBrushProperty, value);

    public static readonly DependencyProperty PressedBackgroundProperty =
        Brush("PressedBackground");

    public static Brush? GetPressedBackground(DependencyObject d) =>
        (Brush?)d.GetValue(PressedBackgroundProperty);

    public static void SetPressedBackground(DependencyObject d, Brush? value) =>
        d.SetValue(PressedBackgroundProperty, value);

    public static readonly DependencyProperty DisabledBackgroundProperty =
        Brush("DisabledBackground");

    public static Brush? GetDisabledBackground(DependencyObject d) =>
        (Brush?)d.GetValue(DisabledBackgroundProperty);

    public static void SetDisabledBackground(DependencyObject d, Brush? value) =>
        d.SetValue(DisabledBackgroundProperty, value);

    public static readonly DependencyProperty DisabledBorderBrushProperty =
        Brush("DisabledBorderBrush");

    public static Brush? GetDisabledBorderBrush(DependencyObject d) =>
        (Brush?)d.GetValue(DisabledBorderBrushProperty);

    public static void SetDisabledBorderBrush(DependencyObject d, Brush? value) =>
        d.SetValue(DisabledBorderBrushProperty, value);

    public static readonly DependencyProperty DisabledForegroundProperty =
        Brush("DisabledForeground");

    public static Brush? GetDisabledForeground(DependencyObject d) =>
        (Brush?)d.GetValue(DisabledForegroundProperty);

    public static void SetDisabledForeground(DependencyObject d, Brush? value) =>
        d.SetValue(DisabledForegroundProperty, value);

    public static readonly DependencyProperty IconTintProperty =
        Brush("IconTint");

    public static Brush? GetIconTint(DependencyObject d) =>
        (Brush?)d.GetValue(IconTintProperty);

    public static void SetIconTint(DependencyObject d, Brush? value) =>
        d.SetValue(IconTintProperty, value);

    /// <summary>
    /// The default is a uniform radius of 20 on all four corners.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(new CornerRadius(20)));

    public static CornerRadius GetCornerRadius(DependencyObject d) =>
        (CornerRadius)d.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject d, CornerRadius value) =>
        d.SetValue(CornerRadiusProperty, value);

    /// <summary>The glyph to draw, leading the label.</summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached(
            "Icon",
            typeof(KidsGlyph),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(KidsGlyph.None));

    public static KidsGlyph GetIcon(DependencyObject d) =>
        (KidsGlyph)d.GetValue(IconProperty);

    public static void SetIcon(DependencyObject d, KidsGlyph value) =>
        d.SetValue(IconProperty, value);

    /// <summary>
    /// The glyph's size in device-independent pixels.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached(
            "IconSize",
            typeof(double),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(24d));

    /// <summary>
    /// The default is registered as 24d and not 24, because WPF rejects a default whose type
    /// differs from the property type, and the (double) unboxing here would fail on an int.
    /// </summary>
    public static double GetIconSize(DependencyObject d) =>
        (double)d.GetValue(IconSizeProperty);

    public static void SetIconSize(DependencyObject d, double value) =>
        d.SetValue(IconSizeProperty, value);

    /// <summary>The label's expected line height, so an icon stays centered on it.</summary>
    public static readonly DependencyProperty LabelLineHeightProperty =
        DependencyProperty.RegisterAttached(
            "LabelLineHeight",
            typeof(double),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(24d));

    public static double GetLabelLineHeight(DependencyObject d) =>
        (double)d.GetValue(LabelLineHeightProperty);

    public static void SetLabelLineHeight(DependencyObject d, double value) =>
        d.SetValue(LabelLineHeightProperty, value);

    /// <summary>
    /// Whether a standard icon appends the shared unavailable glyph while its command
    /// is disabled.
    /// </summary>
    public static readonly DependencyProperty ShowUnavailableGlyphProperty =
        DependencyProperty.RegisterAttached(
            "ShowUnavailableGlyph",
            typeof(bool),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Defaults to true, so a control has to set this to false to suppress the glyph.
    /// </summary>
    public static bool GetShowUnavailableGlyph(DependencyObject d) =>
        (bool)d.GetValue(ShowUnavailableGlyphProperty);

    public static void SetShowUnavailableGlyph(DependencyObject d, bool value) =>
        d.SetValue(ShowUnavailableGlyphProperty, value);

    /// <summary>Defines an attached brush property with no default value.</summary>
    private static DependencyProperty Brush(string name) => DependencyProperty.RegisterAttached(
        name, typeof(Brush), typeof(KidsVisual), new FrameworkPropertyMetadata(null));

    /// <summary>Whether the option cards share a shadow-elevation response.</summary>
    public static readonly DependencyProperty ElevatedProperty =
        DependencyProperty.RegisterAttached(
            "Elevated",
            typeof(bool),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// False by default, so a card gets the elevation response only when this is set on it.
    /// </summary>
    public static bool GetElevated(DependencyObject d) => (bool)d.GetValue(ElevatedProperty);

    public static void SetElevated(DependencyObject d, bool value) =>
        d.SetValue(ElevatedProperty, value);

    /// <summary>Drives the live preview inside a mode detail.</summary>
    public static readonly DependencyProperty PreviewStateProperty =
        DependencyProperty.RegisterAttached(
            "PreviewState",
            typeof(KidsPreviewState),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(
                KidsPreviewState.None,
                (d, e) => KidsMotion.ApplyPreview(d as UIElement, (KidsPreviewState)e.NewValue)));

    /// <summary>
    /// WPF runs the change callback only when the value actually differs, so setting the current
    /// state again does not call KidsMotion.ApplyPreview a second time.
    /// </summary>
    public static KidsPreviewState GetPreviewState(DependencyObject d) =>
        (KidsPreviewState)d.GetValue(PreviewStateProperty);

    public static void SetPreviewState(DependencyObject d, KidsPreviewState value) =>
        d.SetValue(PreviewStateProperty, value);

    /// <summary>
    /// When set on a panel, its radio buttons navigate like one editor instead of
    /// many tab stops. Arrow keys move and select; Tab leaves the group.
    /// </summary>
    public static readonly DependencyProperty RadioGroupNavigationProperty =
        DependencyProperty.RegisterAttached(
            "RadioGroupNavigation",
            typeof(bool),
            typeof(KidsVisual),
            new FrameworkPropertyMetadata(false, OnRadioGroupNavigationChanged));

    public static bool GetRadioGroupNavigation(DependencyObject d) =>
        (bool)d.GetValue(RadioGroupNavigationProperty);

    public static void SetRadioGroupNavigation(DependencyObject d, bool value) =>
        d.SetValue(RadioGroupNavigationProperty, value);

    /// <summary>
    /// Any owner other than a Panel is ignored. Tab mode Once gives the group a single tab stop.
    /// Directional mode None switches off WPF's own arrow handling so that it cannot compete with
    /// OnRadioGroupKeyDown. Turning the property off detaches the handlers but leaves both
    /// navigation modes as they were set.
    /// </summary>
    private static void OnRadioGroupNavigationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Panel panel)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Once);
            KeyboardNavigation.SetDirectionalNavigation(panel, KeyboardNavigationMode.None);
            // The handlers are static methods, so the -= in the else branch removes exactly these
            // delegates. Because the callback fires only on a real change, setting true twice does
            // not subscribe twice.
            panel.PreviewKeyDown += OnRadioGroupKeyDown;
            panel.PreviewGotKeyboardFocus += OnRadioGroupGotFocus;
        }
        else
        {
            panel.PreviewKeyDown -= OnRadioGroupKeyDown;
            panel.PreviewGotKeyboardFocus -= OnRadioGroupGotFocus;
        }
    }

    /// <summary>
    /// Only direct children of the panel are collected, in Children order. Radio buttons that are
    /// disabled, hidden, or nested inside another container are skipped, and arrow navigation
    /// passes over them.
    /// </summary>
    private static System.Collections.Generic.List<RadioButton> Radios(Panel panel)
    {
        var result = new System.Collections.Generic.List<RadioButton>();
        foreach (UIElement child in panel.Children)
        {
            if (child is RadioButton { IsEnabled: true, IsVisible: true } radio)
            {
                result.Add(radio);
            }
        }

        return result;
    }

    /// <summary>
    /// Down always gives +1 and Up always gives -1. Right and Left swap under right-to-left flow,
    /// so in RTL Right gives -1 and Left gives +1, matching the visual direction. Every other key
    /// returns unhandled, which lets Tab leave the group.
    /// </summary>
    private static void OnRadioGroupKeyDown(object sender, KeyEventArgs e)
    {
        var panel = (Panel)sender;
        int step;
        switch (e.Key)
        {
            case Key.Right or Key.Down:
                step = panel.FlowDirection == FlowDirection.RightToLeft && e.Key == Key.Right ? -1 : 1;
                break;
            case Key.Left or Key.Up:
                step = panel.FlowDirection == FlowDirection.RightToLeft && e.Key == Key.Left ? 1 : -1;
                break;
            default:
                return;
        }

        var radios = Radios(panel);
        if (radios.Count == 0)
        {
            return;
        }

        // The focused radio is preferred as the starting point. If none is focused, the checked
        // one is used. If nothing is checked, FindIndex returns -1 and Math.Max clamps it to 0, so
        // Down from that state selects index 1.
        var current = radios.FindIndex(r => r.IsKeyboardFocusWithin);
        if (current < 0)
        {
            current = Math.Max(0, radios.FindIndex(r => r.IsChecked == true));
        }

        // Count is added because C#'s % keeps the sign of the dividend. With 3 radios, starting at
        // 0 with step -1: (0 - 1 + 3) % 3 = 2, so the move wraps to the last radio.
        var next = radios[(current + step + radios.Count) % radios.Count];
        next.IsChecked = true;
        next.Focus();
        // Marking the event handled stops the arrow key from also reaching the radio or any outer
        // handler.
        e.Handled = true;
    }

    private static void OnRadioGroupGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var panel = (Panel)sender;
        if (e.NewFocus is not RadioButton entered)
        {
            return;
        }

        // Only focus entering the group from outside is redirected to the checked
        // radio; a focus move within the group is left alone.
        if (e.OldFocus is DependencyObject old && IsInside(panel, old))
        {
            return;
        }

        var checkedRadio = Radios(panel).Find(r => r.IsChecked == true);
        // If nothing is checked, or focus is already landing on the checked radio, the focus
        // change goes ahead unchanged.
        if (checkedRadio is null || ReferenceEquals(checkedRadio, entered))
        {
            return;
        }

        // The incoming focus change is marked handled, and the move to the checked radio is queued
        // on the dispatcher. That way focus is not changed again from inside the current focus
        // notification.
        e.Handled = true;
        panel.Dispatcher.BeginInvoke(new Action(() => checkedRadio.Focus()));
    }

    /// <summary>
    /// Returns true when node is the ancestor itself or lies below it. It follows the visual parent
    /// for Visual and Visual3D nodes and the logical parent otherwise, because content elements
    /// have no visual parent.
    /// </summary>
    private static bool IsInside(DependencyObject ancestor, DependencyObject node)
    {
        for (var current = node; current is not null; current = current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }
}

/*
 * Hosts card content inside a resource-styled template and wires two optional template parts: a
 * drag area whose left press moves the hosting window, and a close button that closes that window
 * only while CloseCommand is null. OnApplyTemplate finds both parts by name and moves the handlers
 * onto them. A focus handler scrolls each newly focused descendant into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelleVel.App.Controls.Kids;

/// <summary>The card's chrome: styled content, an optional Info button, a close button that closes
/// the hosting window when no <see cref="CloseCommand"/> is set, and a drag area that moves the
/// hosting window.</summary>
internal sealed class CardChrome : ContentControl
{
    public static readonly DependencyProperty InfoCommandProperty = DependencyProperty.Register(
        nameof(InfoCommand), typeof(ICommand), typeof(CardChrome), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty InfoLabelProperty = DependencyProperty.Register(
        nameof(InfoLabel), typeof(string), typeof(CardChrome), new FrameworkPropertyMetadata("Info"));

    public static readonly DependencyProperty ShowInfoProperty = DependencyProperty.Register(
        nameof(ShowInfo), typeof(bool), typeof(CardChrome), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Only whether this is null is read here: a non-null command turns off the built-in window
    /// close in OnCloseClick.
    /// </summary>
    public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(
        nameof(CloseCommand), typeof(ICommand), typeof(CardChrome), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty CloseLabelProperty = DependencyProperty.Register(
        nameof(CloseLabel), typeof(string), typeof(CardChrome), new FrameworkPropertyMetadata("Close"));

    public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(
        nameof(ShowClose), typeof(bool), typeof(CardChrome), new FrameworkPropertyMetadata(true));

    /// <summary>
    /// The template parts that are currently wired, kept so their handlers can be detached when a
    /// new template is applied.
    /// </summary>
    private UIElement _dragArea;
    private ButtonBase _closeButton;

    public CardChrome()
    {
        // This is a resource reference rather than a fixed style, so the style follows whatever
        // the key resolves to at runtime, including later changes.
        SetResourceReference(StyleProperty, "Kids.CardChrome");
        // When focus lands inside a container that scrolls internally, bring the focused element
        // into view so keyboard navigation scrolls.
        AddHandler(GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus), handledEventsToo: true);
    }

    public ICommand InfoCommand
    {
        get => (ICommand)GetValue(InfoCommandProperty);
        set => SetValue(InfoCommandProperty, value);
    }

    public string InfoLabel
    {
        get => (string)GetValue(InfoLabelProperty);
        set => SetValue(InfoLabelProperty, value);
    }

    public bool ShowInfo
    {
        get => (bool)GetValue(ShowInfoProperty);
        set => SetValue(ShowInfoProperty, value);
    }

    public ICommand CloseCommand
    {
        get => (ICommand)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public string CloseLabel
    {
        get => (string)GetValue(CloseLabelProperty);
        set => SetValue(CloseLabelProperty, value);
    }

    public bool ShowClose
    {
        get => (bool)GetValue(ShowCloseProperty);
        set => SetValue(ShowCloseProperty, value);
    }

    public override void OnApplyTemplate()
    {
        // Detach from the previous template's parts first; otherwise a re-applied template would
        // leave the old elements still wired, and a part returned again would be subscribed twice.
        if (_dragArea != null)
        {
            _dragArea.MouseLeftButtonDown -= OnDragAreaDown;
        }
        if (_closeButton != null)
        {
            _closeButton.Click -= OnCloseClick;
        }

        base.OnApplyTemplate();

        // A missing part, or one of the wrong type, yields null, which simply turns off dragging
        // or the built-in close.
        _dragArea = GetTemplateChild("PART_DragArea") as UIElement;
        _closeButton = GetTemplateChild("PART_CloseButton") as ButtonBase;

        if (_dragArea != null)
        {
            _dragArea.MouseLeftButtonDown += OnDragAreaDown;
        }
        if (_closeButton != null)
        {
            _closeButton.Click += OnCloseClick;
        }
    }

    /// <summary>
    /// Registered with handledEventsToo, so it runs even after an inner control marks the focus
    /// event handled; a focus target that is not a FrameworkElement is ignored.
    /// </summary>
    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        (e?.NewFocus as FrameworkElement)?.BringIntoView();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // With a command set, this handler neither runs it nor closes the window.
        if (CloseCommand != null)
        {
            return;
        }
        // No command wired: close the hosting window directly.
        Window.GetWindow(this)?.Close();
    }

    private void OnDragAreaDown(object sender, MouseButtonEventArgs e)
    {
        var window = Window.GetWindow(this);
        // GetWindow returns null when the card is not inside a window, and the state check keeps
        // DragMove from running without a press.
        if (window == null || e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            // DragMove blocks in a move loop until the button is released, and throws
            // InvalidOperationException if the left button is not down.
            window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // The primary button is no longer held; there is nothing to drag.
        }
    }
}

/*
 * Configures a borderless, transparent, non-resizable window in its constructor and re-registers
 * the six CardChrome properties, so the same names and defaults apply on the window. OnKeyDown
 * turns an unhandled Escape into the window's close action.
 */
using System.Windows;
using System.Windows.Input;

namespace MelleVel.App.Controls.Kids;

/// <summary>A frameless, transparent, content-sized window for the cards. Escape runs
/// <see cref="CloseCommand"/>, or closes the window when no command is set.</summary>
internal class CardWindow : Window
{
    /// <summary>
    /// AddOwner reuses CardChrome's property identity and metadata, so defaults such as "Info",
    /// "Close" and ShowClose true carry over unchanged.
    /// </summary>
    public static readonly DependencyProperty InfoCommandProperty =
        CardChrome.InfoCommandProperty.AddOwner(typeof(CardWindow));

    public static readonly DependencyProperty InfoLabelProperty =
        CardChrome.InfoLabelProperty.AddOwner(typeof(CardWindow));

    public static readonly DependencyProperty ShowInfoProperty =
        CardChrome.ShowInfoProperty.AddOwner(typeof(CardWindow));

    public static readonly DependencyProperty CloseCommandProperty =
        CardChrome.CloseCommandProperty.AddOwner(typeof(CardWindow));

    public static readonly DependencyProperty CloseLabelProperty =
        CardChrome.CloseLabelProperty.AddOwner(typeof(CardWindow));

    public static readonly DependencyProperty ShowCloseProperty =
        CardChrome.ShowCloseProperty.AddOwner(typeof(CardWindow));

    public CardWindow()
    {
        // WPF accepts AllowsTransparency only with WindowStyle.None and only before the window is
        // shown, which is why both are set here in the constructor.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        // With resizing off and size-to-content on, the window's size comes from the card alone.
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        SetResourceReference(StyleProperty, "Kids.CardWindow");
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

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base handling runs first, and an Escape that a focused child has already handled is left
        // alone.
        base.OnKeyDown(e);
        if (e == null || e.Handled || e.Key != Key.Escape)
        {
            return;
        }

        // Escape is consumed even when the command cannot run; in that case nothing happens and
        // the window stays open.
        e.Handled = true;
        var command = CloseCommand;
        if (command != null)
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
        else
        {
            Close();
        }
    }
}

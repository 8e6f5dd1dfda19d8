// Stands in for the WPF-UI library (Wpf.Ui): FluentWindow, a plain Window styled from the theme.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>A window that takes its look from the <see cref="FluentWindow"/> style of
/// <see cref="Wpf.Ui.Markup.ControlsDictionary"/>, also when a derived window class is used.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(StyleProperty, typeof(FluentWindow));
    }
}

// Stands in for the WPF-UI library (Wpf.Ui): a Button with an appearance and a leading icon.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>A button whose template (in <see cref="Wpf.Ui.Markup.ControlsDictionary"/>) fills it by
/// <see cref="Appearance"/> and shows <see cref="Icon"/> before the content.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new FrameworkPropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(Button), new FrameworkPropertyMetadata(null));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public SymbolIcon? Icon
    {
        get => (SymbolIcon?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

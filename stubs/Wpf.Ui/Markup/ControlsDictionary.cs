// Stands in for the WPF-UI library (Wpf.Ui): the default styles of its controls.
using System;
using System.Windows;

namespace Wpf.Ui.Markup;

/// <summary>Loads the styles of <see cref="Controls.FluentWindow"/>, <see cref="Controls.Button"/>
/// and <see cref="Controls.ToggleSwitch"/>, which read the brushes of <see cref="ThemesDictionary"/>.</summary>
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        Source = new Uri("pack://application:,,,/Wpf.Ui;component/Resources/Controls.xaml", UriKind.Absolute);
    }
}

// Stands in for the WPF-UI library (Wpf.Ui): an on/off switch.
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>A ToggleButton drawn as a switch by its style in
/// <see cref="Wpf.Ui.Markup.ControlsDictionary"/>.</summary>
public class ToggleSwitch : ToggleButton
{
}

// Stands in for the WPF-UI library (Wpf.Ui): the backdrop kinds. This stand-in draws no backdrop.
namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None
}

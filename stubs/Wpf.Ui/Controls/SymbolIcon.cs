// Stands in for the WPF-UI library (Wpf.Ui): icons drawn from the Windows symbol font.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The symbols MelleVel uses.</summary>
public enum SymbolRegular
{
    Checkmark24
}

/// <summary>One symbol as a glyph of the Segoe MDL2 Assets font that Windows ships.</summary>
public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol, double fontSize)
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        FontSize = fontSize;
        VerticalAlignment = VerticalAlignment.Center;
        // CheckMark, for Checkmark24, the only symbol in use.
        Text = "\uE73E";
    }
}

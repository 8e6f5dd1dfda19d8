// Stands in for the WPF-UI library (Wpf.Ui): the application themes.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Dark,
    Light,
    HighContrast
}

/// <summary>Raised after a theme was applied.</summary>
public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, System.Windows.Media.Color systemAccent);

// Stands in for the WPF-UI library (Wpf.Ui): the theme brushes, built in code for each theme.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The brushes of one <see cref="ApplicationTheme"/>; setting <see cref="Theme"/> refills
/// the dictionary. High contrast uses the Windows system colours.</summary>
public class ThemesDictionary : ResourceDictionary
{
    /// <summary>
    /// Builds eleven brushes in code. In WPF-UI, ThemesDictionary instead loads a theme XAML file
    /// through Source, so any other brush key the library's themes define is absent here.
    /// </summary>
    private ApplicationTheme _theme;

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fill(value);
        }
    }

    /// <summary>The accent colour of the theme, passed on by
    /// <see cref="ApplicationThemeManager.Changed"/>.</summary>
    internal Color Accent { get; private set; }

    private void Fill(ApplicationTheme theme)
    {
        Clear();
        if (theme == ApplicationTheme.HighContrast)
        {
            Accent = SystemColors.HighlightColor;
            this["ApplicationBackgroundBrush"] = SystemColors.WindowBrush;
            this["TextFillColorPrimaryBrush"] = SystemColors.WindowTextBrush;
            this["TextFillColorSecondaryBrush"] = SystemColors.WindowTextBrush;
            this["ControlFillColorDefaultBrush"] = SystemColors.ControlBrush;
            this["ControlStrokeColorDefaultBrush"] = SystemColors.WindowTextBrush;
            this["SubtleFillColorSecondaryBrush"] = SystemColors.HighlightBrush;
            this["CardBackgroundFillColorDefaultBrush"] = SystemColors.WindowBrush;
            this["CardStrokeColorDefaultBrush"] = SystemColors.WindowTextBrush;
            this["SystemAccentColorPrimaryBrush"] = SystemColors.HighlightBrush;
            this["AccentFillColorDefaultBrush"] = SystemColors.HighlightBrush;
            this["TextOnAccentFillColorPrimaryBrush"] = SystemColors.HighlightTextBrush;
            return;
        }

        bool dark = theme != ApplicationTheme.Light;
        Accent = dark ? Parse("#60CDFF") : Parse("#005FB8");
        Set("ApplicationBackgroundBrush", dark ? "#202020" : "#FAFAFA");
        Set("TextFillColorPrimaryBrush", dark ? "#FFFFFF" : "#E4000000");
        Set("TextFillColorSecondaryBrush", dark ? "#C5FFFFFF" : "#9E000000");
        Set("ControlFillColorDefaultBrush", dark ? "#0FFFFFFF" : "#B3FFFFFF");
        Set("ControlStrokeColorDefaultBrush", dark ? "#18FFFFFF" : "#0F000000");
        Set("SubtleFillColorSecondaryBrush", dark ? "#0FFFFFFF" : "#09000000");
        Set("CardBackgroundFillColorDefaultBrush", dark ? "#0DFFFFFF" : "#B3FFFFFF");
        Set("CardStrokeColorDefaultBrush", dark ? "#19000000" : "#0F000000");
        this["SystemAccentColorPrimaryBrush"] = Frozen(Accent);
        this["AccentFillColorDefaultBrush"] = Frozen(Accent);
        Set("TextOnAccentFillColorPrimaryBrush", dark ? "#000000" : "#FFFFFF");
    }

    private void Set(string key, string color) => this[key] = Frozen(Parse(color));

    private static Color Parse(string color) => (Color)ColorConverter.ConvertFromString(color);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

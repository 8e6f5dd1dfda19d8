// Stands in for the WPF-UI library (Wpf.Ui): applies a theme's brushes to the application.
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public static class ApplicationThemeManager
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static ApplicationTheme? _current;

    public static event ThemeChangedEvent? Changed;

    internal static ApplicationTheme? GetAppTheme() => _current;

    /// <summary>
    /// Puts the theme's brushes into the application resources, in place of the merged
    /// <see cref="ThemesDictionary"/> (or as a new merged dictionary), and raises
    /// <see cref="Changed"/>. The backdrop is not drawn by this stand-in.
    /// </summary>
    public static void Apply(ApplicationTheme applicationTheme,
        WindowBackdropType backgroundEffect = WindowBackdropType.None, bool updateAccent = true)
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        var next = new ThemesDictionary { Theme = applicationTheme };
        var merged = app.Resources.MergedDictionaries;
        int index = -1;
        for (int i = 0; i < merged.Count; i++)
        {
            if (merged[i] is ThemesDictionary)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            merged.Add(next);
        }
        else
        {
            merged[index] = next;
        }

        _current = applicationTheme;
        Changed?.Invoke(applicationTheme, next.Accent);
    }

    /// <summary>Applies the theme Windows uses for apps: high contrast when it is on, else the
    /// light or dark app mode setting.</summary>
    public static void ApplySystemTheme() => Apply(GetSystemTheme());

    internal static ApplicationTheme GetSystemTheme()
    {
        if (SystemParameters.HighContrast)
        {
            return ApplicationTheme.HighContrast;
        }

        // A missing value means the Windows default, light apps.
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0
            ? ApplicationTheme.Dark
            : ApplicationTheme.Light;
    }
}

// Stands in for the WPF-UI library (Wpf.Ui): follows the Windows app theme while windows watch it.
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class SystemThemeWatcher
{
    private static readonly List<Window> Watched = new();

    /// <summary>Re-applies the system theme on the window's dispatcher whenever Windows reports a
    /// changed user preference that changes the app theme.</summary>
    public static void Watch(Window? window, WindowBackdropType backdrop = WindowBackdropType.None,
        bool updateAccents = true)
    {
        if (window is null || Watched.Contains(window))
        {
            return;
        }

        if (Watched.Count == 0)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
        Watched.Add(window);
    }

    public static void UnWatch(Window? window)
    {
        if (window is null || !Watched.Remove(window))
        {
            return;
        }

        if (Watched.Count == 0)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (Watched.Count == 0)
        {
            return;
        }

        Watched[0].Dispatcher.BeginInvoke(new System.Action(() =>
        {
            var theme = ApplicationThemeManager.GetSystemTheme();
            if (Watched.Count > 0 && theme != ApplicationThemeManager.GetAppTheme())
            {
                ApplicationThemeManager.Apply(theme);
            }
        }));
    }
}

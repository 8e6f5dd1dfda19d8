using System.Windows;
using MelleVel.App.Logic;
using MelleVel.Windows;
using Microsoft.Win32;

namespace MelleVel.App.Themes;

/// <summary>The app's text scale: the dev override when one is set, otherwise the Windows text
/// size, followed while the app runs. The typography dictionary is built from it.</summary>
internal static class TextScaleSettings
{
    private static double? _override;
    private static double _factor = 1;

    /// <summary>Raised on the UI thread when the factor changed, so the typography is rebuilt.</summary>
    public static event EventHandler? Changed;

    public static void Initialize(double? devFactor)
    {
        _override = devFactor;
        _factor = ReadFactor();
        // A dev override stays fixed; otherwise a changed Windows setting arrives as a user
        // preference change, raised on the thread that subscribed.
        if (devFactor is null)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
    }

    /// <summary>The Kids.FontSize.* and Kids.LineHeight.* values at the current factor.</summary>
    public static ResourceDictionary CreateTypography()
    {
        var typography = new ResourceDictionary();
        foreach (var entry in TextScale.Typography(_factor))
        {
            typography[entry.Key] = entry.Value;
        }
        return typography;
    }

    private static double ReadFactor() => _override is double factor
        ? TextScale.Clamp(factor)
        : TextScale.FromPercent(WindowsTextScale.ReadPercent());

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        var next = ReadFactor();
        if (TextScale.Same(next, _factor))
        {
            return;
        }
        _factor = next;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}

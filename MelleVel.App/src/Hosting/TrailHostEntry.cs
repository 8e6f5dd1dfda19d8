using System;
using MelleVel.App.Logic;
using MelleVel.Core;
using MelleVel.Core.Settings;
using MelleVel.Core.Trails;
using MelleVel.Trails;
using MelleVel.TrailHost;
using MelleVel.Windows;

namespace MelleVel.App.Hosting;

/// <summary>
/// The app's second role: <c>mellevel.exe --trail-host</c> is the same binary acting as the
/// trail runtime, so there is no second exe to install.
/// </summary>
internal static class TrailHostEntry
{
    public const string Argument = "--trail-host";

    public static int Run(DevEnvironment dev)
    {
        if (dev is null)
            throw new ArgumentNullException(nameof(dev));

        // Machine policy is re-read live; Kids mode stays on for the preset cards.
        try
        {
            // A dev data root redirects all helper state; otherwise the default per-user paths are
            // used.
            var paths = dev.DataRoot is null ? new WindowsAppPaths() : new WindowsAppPaths(dev.DataRoot);
            var machineRegistry = new WindowsMachineRegistryReader();
            return TrailHostRunner.Run(
                new TrailHostOptions
                {
                    Paths = paths,
                    Clock = new SystemClock(),
                    Environment = () => ReadEnvironment(machineRegistry),
                    UiLanguage = TrayLanguage(paths),
                    // Production gets the tray; automated builds keep the process windowless.
                    ShowTrayIcon = !string.Equals(
                        System.Environment.GetEnvironmentVariable("MELLEVEL_APP_TRAY"),
                        "1",
                        StringComparison.Ordinal
                    ),
                },
                new TrailEngine(),
                System.Threading.CancellationToken.None
            );
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // No console here (WinExe): the exit code carries the reason.
            return 20;
        }
        catch (Exception)
        {
            // Any other failure: the trail simply did not run.
            return 21;
        }
    }

    private static TrailEnvironment ReadEnvironment(IMachineRegistryReader machineRegistry) =>
        new()
        {
            Policies = ManagedPolicies.FromRegistry(machineRegistry),
            KidsMode = true,
            IgnoreWindowsAnimationsSetting = false,
        };

    /// <summary>The user's resolved language for the helper's tray.</summary>
    private static string? TrayLanguage(IAppPaths paths)
    {
        var store = new SettingsStore(paths);
        UiLanguage language;
        AppSettings settings = store.Load();
        // An unparseable setting yields null, leaving the helper to choose its own tray language.
        return UiLanguages.TryParse(settings.Language, out language)
            ? UiLanguages.Code(language)
            : null;
    }
}

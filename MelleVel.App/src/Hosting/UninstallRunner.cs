using System;
using MelleVel.App.Logic;
using MelleVel.Core.Trails;
using MelleVel.TrailHost;
using MelleVel.Windows;

namespace MelleVel.App.Hosting;

/// <summary>
/// Restores the Windows cursor scheme on uninstall and logs the outcome. Program Files (the app)
/// is deliberately not removed: that belongs to Add/Remove Programs, outside the app.
/// </summary>
internal static class UninstallRunner
{
    private static readonly TimeSpan TrailHostStopTimeout = TimeSpan.FromSeconds(2);

    public static int Run(DevEnvironment dev)
    {
        if (dev is null)
            throw new ArgumentNullException(nameof(dev));

        WindowsServices? services = null;
        string? stateDirectory = null;
        try
        {
            // Stop the trail before the cursor scheme is touched.
            TrailHostClient.StopAny(TrailHostStopTimeout);
            services = WindowsServices.Create(new WindowsServicesOptions
            {
                DataRoot = null,
                ClientVersion = AppInfo.VersionText,
            });
            stateDirectory = services.Paths.StateDir;
            var result = services.SchemeService.UninstallCleanup();
            UninstallLog.TryAppend(stateDirectory, UninstallLog.FormatLine(
                DateTimeOffset.UtcNow, result, null
            ));
            // Exit code 0 only when cleanup reports success; a failed cleanup and an exception
            // both give 1.
            return result.Succeeded ? 0 : 1;
        }
        catch (Exception e)
        {
            // When the failure came before services existed, the default state directory is tried
            // so the error is still logged.
            stateDirectory ??= TryDefaultStateDirectory();
            if (stateDirectory != null)
                UninstallLog.TryAppend(stateDirectory, UninstallLog.FormatLine(
                    DateTimeOffset.UtcNow, null, e
                ));
            return 1;
        }
        finally
        {
            services?.Dispose();
        }
    }

    private static string? TryDefaultStateDirectory()
    {
        try
        {
            return new WindowsAppPaths().StateDir;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}

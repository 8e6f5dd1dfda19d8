/*
 * Routes one process launch: the uninstall-cleanup and trail-host actions run their own runners
 * and return their exit codes, and everything else goes to the UI path. The UI path first tries to
 * become the single primary instance, unless this is a screenshot run. A later launch forwards its
 * arguments to the primary and exits, or takes over if the primary lets go. The primary holds a
 * named mutex while the WPF application runs.
 */
using MelleVel.App.Hosting;
using MelleVel.App.Logic;
using MelleVel.Windows;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace MelleVel.App;

internal static class Program
{
    /// <summary>
    /// Name of the mutex this process holds open for the whole window loop.
    /// </summary>
    internal const string InstallerMutexName = @"MelleVel.AppRunning";

    [STAThread]
    public static int Main(string[] args)
    {
        DevEnvironment dev = DevEnvironment.FromProcess();
        StartupRequest request = StartupArguments.Parse(args, dev.IsDevMode);

        if (request.Action == StartupAction.UninstallCleanup)
            return UninstallRunner.Run(dev);

        if (request.Action == StartupAction.TrailHost)
            return TrailHostEntry.Run(dev);

        return RunUi(dev, request);
    }

    /// <summary>
    /// Keeps RunUi a separately compiled method, so the types it uses are loaded only when the UI
    /// path is taken.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunUi(DevEnvironment dev, StartupRequest request)
    {
        // A screenshot run takes no part in the single-instance lock.
        SingleInstance? instance = request.ScreenshotPath is null ? TryCreateSingleInstance() : null;

        InstanceTrace.Write("start", request.Action.ToString());
        try
        {
            // A failed TryAcquire leads to HandOver; only a failed hand-over ends the launch with
            // code 1.
            if (instance is not null && !instance.TryAcquire() && !HandOver(instance, request))
                return 1;
            // After a successful hand-over, IsPrimary tells whether the arguments went to the
            // primary (exit 0) or this launch took the lock itself and goes on.
            if (instance is not null && !instance.IsPrimary)
            {
                InstanceTrace.Write("exit", "handed over");
                return 0;
            }

            // The mutex is created without taking ownership.
            using (new Mutex(initiallyOwned: false, InstallerMutexName))
            {
                App app = new App(dev, request, instance);
                int exit = app.Run();
                InstanceTrace.Write("window-loop.ended", exit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return exit;
            }
        }
        finally
        {
            // Runs on every exit from the try, including the hand-over return, so the lock is
            // always released.
            instance?.Dispose();
            InstanceTrace.Write("process.ended");
        }
    }

    /// <summary>
    /// With a 3-second window and 150 ms pauses, the loop makes roughly 20 offers at most, fewer if
    /// SendToPrimary waits out its timeout; the deadline is checked only after a full round, so at
    /// least one offer is always made.
    /// </summary>
    private static readonly TimeSpan HandOverWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan HandOverRetryDelay = TimeSpan.FromMilliseconds(150);

    private static bool HandOver(SingleInstance instance, StartupRequest request)
    {
        string[] arguments = request.ForwardArguments();
        DateTime deadline = DateTime.UtcNow + HandOverWindow;
        int offers = 0;
        do
        {
            offers++;
            // The primary may have exited since the last attempt; then this launch becomes the primary.
            if (offers > 1 && instance.TryAcquire())
            {
                InstanceTrace.Write("handover.took-over", "the primary let go");
                return true;
            }
            // -1 is ASFW_ANY, which lets any process, including the primary, bring its window to
            // the foreground.
            NativeMethods.AllowSetForegroundWindow(-1);
            InstanceTrace.Write("handover.offer", offers.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (instance.SendToPrimary(arguments, SingleInstance.DefaultSendTimeout))
            {
                InstanceTrace.Write("handover.taken-by-primary");
                return true;
            }
            // If the send failed, the lock may have been freed meanwhile, so this launch tries to
            // become the primary.
            if (instance.TryAcquire())
            {
                InstanceTrace.Write("handover.took-over");
                return true;
            }
            Thread.Sleep(HandOverRetryDelay);
        }
        while (DateTime.UtcNow < deadline);

        InstanceTrace.Write("handover.gave-up");
        // No user settings are loaded in this process, so the dialog language follows the system
        // UI culture.
        UiStrings strings = UiStrings.For(UiLanguages.Resolve(
            LanguageChoice.System, System.Globalization.CultureInfo.CurrentUICulture.Name));
        MessageBox.Show(strings.AlreadyRunningBody, strings.AlreadyRunningTitle,
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private static SingleInstance? TryCreateSingleInstance()
    {
        // If the constructor throws InvalidOperationException, the UI runs with no single-instance
        // lock.
        try { return new SingleInstance(); }
        catch (InvalidOperationException) { return null; }
    }

}

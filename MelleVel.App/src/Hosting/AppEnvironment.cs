/*
 * Gathers the services and startup facts the app shell works with into one read-only object, and
 * supplies static probes for the running process's version, executable path, elevation and local
 * data folder. AppEnvironment rejects null for its five service references but stores the other
 * values as given, except that a null culture name becomes an empty string. Its version members
 * read through to AppInfo, which takes the assembly version and formats it with
 * UpdatePresenter.VersionText. The AppInfo probes catch expected failures and return null or false
 * instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;
using MelleVel.Windows;

namespace MelleVel.App.Hosting
{
    internal sealed class AppEnvironment
    {
        public AppEnvironment(
            WindowsServices services,
            DialogService dialogs,
            OperationQueue queue,
            CardSession cards,
            ITrailControl trails,
            bool isScreenshotMode,
            string executablePath,
            bool isInstalledCopy,
            bool isElevated,
            string uiCultureName,
            string developmentInfo
        )
        {
            // Only the five service references are guarded; the path, culture name and development
            // text may arrive null, and only the culture name is replaced.
            Services = services ?? throw new ArgumentNullException("services");
            Dialogs = dialogs ?? throw new ArgumentNullException("dialogs");
            Queue = queue ?? throw new ArgumentNullException("queue");
            Cards = cards ?? throw new ArgumentNullException("cards");
            Trails = trails ?? throw new ArgumentNullException("trails");
            IsScreenshotMode = isScreenshotMode;
            ExecutablePath = executablePath;
            IsInstalledCopy = isInstalledCopy;
            IsElevated = isElevated;
            // Callers can compare or format the culture name without a null check.
            UiCultureName = uiCultureName ?? "";
            DevelopmentInfo = developmentInfo;
        }

        public WindowsServices Services { get; }
        public DialogService Dialogs { get; }
        public OperationQueue Queue { get; }
        public CardSession Cards { get; }
        public ITrailControl Trails { get; }
        public bool IsScreenshotMode { get; }

        public string ExecutablePath { get; }

        /// <summary>
        /// Whether this is the installed copy of the app.
        /// </summary>
        public bool IsInstalledCopy { get; }

        /// <summary>
        /// Whether the process token carries the Administrator group.
        /// </summary>
        public bool IsElevated { get; }

        public string UiCultureName { get; }

        public string DevelopmentInfo { get; }

        /// <summary>
        /// Neither value is stored; each read asks AppInfo again.
        /// </summary>
        public Version Version { get { return AppInfo.Version; } }
        public string VersionText { get { return AppInfo.VersionText; } }
    }

    internal static class AppInfo
    {
        public static Version Version
        {
            // An assembly with no version yields 0.0.0, so callers always receive a Version.
            get { return typeof(AppInfo).Assembly.GetName().Version ?? new Version(0, 0, 0); }
        }

        public static string VersionText
        {
            get { return UpdatePresenter.VersionText(Version); }
        }

        /// <summary>
        /// The path of the running executable, or null when the process module cannot be read.
        /// </summary>
        public static string ExecutablePath()
        {
            try
            {
                // The Process object is disposed on leaving the block, since only the file name is
                // needed.
                using (Process current = Process.GetCurrentProcess())
                {
                    // MainModule can be null, which also yields null.
                    return current.MainModule?.FileName;
                }
            }
            catch (Exception caught) when (
                caught is InvalidOperationException ||
                caught is Win32Exception ||
                caught is NotSupportedException)
            {
                // These are the exceptions reading the main module is expected to raise when the
                // process cannot be inspected.
                return null;
            }
        }

        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // The identity is disposed after the check.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (SecurityException)
            {
                // A token that cannot be read counts as not elevated.
                return false;
            }
        }

        /// <summary>
        /// The local application data folder, or null when it cannot be determined.
        /// </summary>
        public static string LocalApplicationData()
        {
            // DoNotVerify returns the path without checking that the folder exists or creating it.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

            // An empty path from the system becomes null.
            return string.IsNullOrEmpty(folder) ? null : folder;
        }
    }
}

/*
 * Holds the MotionPolicy built from SystemParameters.ClientAreaAnimation,
 * SystemParameters.HighContrast and a forced-reduced flag, together with the Instant preference.
 * Changed is raised only when the rebuilt policy differs in reduce-motion, high-contrast or
 * animations-enabled. Listening to SystemParameters starts on the first read of Current or on
 * Initialize.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids;

/// <summary>
/// The single source the show layer reads for motion decisions. Resolved from the
/// live accessibility parameters and from the navigation-speed setting, so a toggle
/// or a system change takes effect immediately.
/// </summary>
internal static class MotionSettings
{
    private static bool _subscribed;
    private static bool _forceReduced;
    /// <summary>
    /// Read runs during type initialization, before Initialize, so this first policy is built with
    /// _forceReduced false.
    /// </summary>
    private static MotionPolicy _current = Read();

    public static event EventHandler? Changed;

    public static MotionPolicy Current
    {
        get
        {
            EnsureSubscribed();
            return _current;
        }
    }

    /// <summary>The navigation-speed preference: render and select at once.</summary>
    public static bool Instant { get; set; }

    /// <summary>
    /// Instant is only stored and does not itself raise Changed. Update raises Changed only if the
    /// forced flag changes the resulting policy.
    /// </summary>
    public static void Initialize(bool forceReducedMotion, bool instant)
    {
        _forceReduced = forceReducedMotion;
        Instant = instant;
        EnsureSubscribed();
        Update();
    }

    public static bool Animate => !Instant && Current.AllowsTransforms;

    public static bool Fade => !Instant;

    private static void EnsureSubscribed()
    {
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    private static void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // A null or empty property name means every property changed, so that case also refreshes
        // the policy.
        if (!string.IsNullOrEmpty(name)
            && name != nameof(SystemParameters.ClientAreaAnimation)
            && name != nameof(SystemParameters.HighContrast))
        {
            return;
        }

        // Post rather than read synchronously so the read sees the settled state.
        var app = Application.Current;
        if (app is null)
        {
            Update();
            return;
        }

        app.Dispatcher.BeginInvoke(new Action(Update));
    }

    private static void Update()
    {
        var policy = Read();
        // Only these three fields are compared, so a new policy that matches on all of them keeps
        // the old instance and raises no event.
        if (policy.ReduceMotion == _current.ReduceMotion
            && policy.HighContrast == _current.HighContrast
            && policy.WindowsAnimationsEnabled == _current.WindowsAnimationsEnabled)
        {
            return;
        }

        _current = policy;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static MotionPolicy Read()
    {
        bool clientAreaAnimation;
        bool highContrast;
        try
        {
            clientAreaAnimation = SystemParameters.ClientAreaAnimation;
            highContrast = SystemParameters.HighContrast;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // If the system values cannot be read, both are treated as false.
            clientAreaAnimation = false;
            highContrast = false;
        }

        return MotionPolicy.From(clientAreaAnimation, highContrast, _forceReduced);
    }
}

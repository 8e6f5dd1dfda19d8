/*
 * Code-behind for a confirmation card. It follows the ConfirmApplyViewModel set as DataContext,
 * routes that view model's arming events to ApplyButton's fill, and tells the view model whether
 * the card is visible and its window active. On Loaded it hooks the host window's Activated,
 * Deactivated and StateChanged events, which all lead to ReportPresence. Unloaded removes those
 * hooks and reports absence. Focusing Cancel and reporting presence are both queued on the
 * Dispatcher at Input and ContextIdle priority, so they run after layout and input have settled.
 */
using System.Windows;
using System.Windows.Controls;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views.Cards;

/// <summary>
/// Cancel is focused every time this card becomes available. A fresh request therefore starts
/// with the escape action.
/// </summary>
internal partial class ConfirmCardView : UserControl
{
    /// <summary>
    /// The view model that currently receives the arming handlers. Attach moves the handlers over
    /// to a new DataContext, so an old view model stops driving ApplyButton.
    /// </summary>
    private ConfirmApplyViewModel? _viewModel;
    /// <summary>
    /// The window is captured at Loaded so that OnUnloaded can remove the same handlers from the
    /// same window. It is null while the card is unloaded.
    /// </summary>
    private Window? _window;

    public ConfirmCardView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as ConfirmApplyViewModel);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => ReportPresence();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window is not null)
        {
            _window.Activated += OnWindowActivation;
            _window.Deactivated += OnWindowActivation;
            _window.StateChanged += OnWindowActivation;
        }
        // The IsLoaded and IsVisible checks run again inside the callback, because the card may
        // unload or hide before the queued Input work runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded && CancelButton.IsVisible)
            {
                CancelButton.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);

        // Report presence once layout, focus and input have settled.
        Dispatcher.BeginInvoke(ReportPresence, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            _window.Activated -= OnWindowActivation;
            _window.Deactivated -= OnWindowActivation;
            _window.StateChanged -= OnWindowActivation;
        }
        _window = null;
        // Reports both false so the view model never treats an unloaded card as present or active.
        _viewModel?.SetPresence(false, false);
    }

    private void OnWindowActivation(object? sender, EventArgs e) => ReportPresence();

    private void Attach(ConfirmApplyViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            // The old view model's handlers are detached first; without this, a replaced view
            // model would keep starting or clearing this card's ApplyButton fill.
            _viewModel.ArmingStarted -= OnArmingStarted;
            _viewModel.ArmingInterrupted -= OnArmingInterrupted;
        }

        _viewModel = viewModel;
        if (viewModel is null) return;

        viewModel.ArmingStarted += OnArmingStarted;
        viewModel.ArmingInterrupted += OnArmingInterrupted;

        // A reused DataContext can arrive after Loaded. Reclaim the protective focus target once,
        // without stealing focus from another window.
        if (IsLoaded)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && CancelButton.IsVisible)
                {
                    if (IsKeyboardFocusWithin || (Window.GetWindow(this)?.IsActive ?? false))
                    {
                        CancelButton.Focus();
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Input);

            Dispatcher.BeginInvoke(ReportPresence, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void ReportPresence()
    {
        if (_viewModel is null) return;
        var window = _window;
        // A minimized window counts as not visible, even when the card itself is loaded and
        // visible inside it.
        bool visible = IsLoaded && IsVisible &&
                       window is not null && window.IsVisible && window.WindowState != WindowState.Minimized;
        // While MotionSettings.Instant is set, active is true whenever a window is captured, even
        // if that window does not have focus.
        bool active = window is not null && (window.IsActive || MotionSettings.Instant);
        _viewModel.SetPresence(visible, active);
    }

    private void OnArmingStarted(object? sender, EventArgs e) => ApplyButton.BeginArming();
    private void OnArmingInterrupted(object? sender, EventArgs e)
    {
        // Clearing the animation with null releases the FillFraction property, so the local value
        // 0 takes effect instead of being overridden by a running animation.
        ApplyButton.BeginAnimation(ArmingButton.FillFractionProperty, null);
        ApplyButton.FillFraction = 0;
    }
}

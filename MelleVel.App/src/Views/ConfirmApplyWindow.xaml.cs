using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Hosting;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views;

/// <summary>
/// The "Apply these changes?" card.
/// It hosts the page of its <see cref="ViewModel"/> and raises ClosingRequested when the
/// user closes it, so the owner can keep it open.
/// </summary>
internal sealed partial class ConfirmApplyWindow : CardWindow
{
    private bool _forceClose;
    public ConfirmApplyWindow(CardViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        UpdateTitle();
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height);
        viewModel.PropertyChanged += OnViewModelChanged;
        Closed += (_, _) => viewModel.PropertyChanged -= OnViewModelChanged;
        ContentRendered += (_, _) => NotifyRendered();
        Loaded += (_, _) => DpiScaleChanged?.Invoke(this, VisualTreeHelper.GetDpi(this).DpiScaleX);
        DpiChanged += (_, e) => DpiScaleChanged?.Invoke(this, e.NewDpi.DpiScaleX);
    }

    public event EventHandler<CancelEventArgs>? ClosingRequested;
    public event EventHandler? PageRendered;
    public event EventHandler<double>? DpiScaleChanged;

    /// <summary>The bound card view model.</summary>
    public CardViewModel ViewModel { get; }

    /// <summary>Places the card over its owner.</summary>
    /// <param name="owner">The home window it covers, or null.</param>
    /// <param name="onPointerMonitor">True for <see cref="KidsWindowAnchor.PointerMonitorCenter"/>, false for <see cref="KidsWindowAnchor.CardCenter"/>.</param>
    public void PlaceOver(Window? owner, bool onPointerMonitor)
        => KidsWindowPlacement.Attach(
            this,
            onPointerMonitor ? KidsWindowAnchor.PointerMonitorCenter : KidsWindowAnchor.CardCenter,
            owner);

    /// <summary>Places this card on the monitor under the pointer.</summary>
    public void PlaceOnPointerMonitor() => KidsWindowPlacement.Attach(this, KidsWindowAnchor.PointerMonitorCenter, null);

    /// <summary>Closes the card without the user-requested closing gate.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>Raises <see cref="ClosingRequested"/>; cancel to keep the card open while busy.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (e is not null && !_forceClose)
        {
            ClosingRequested?.Invoke(this, e);
        }

        base.OnClosing(e);
    }

    protected override void OnKeyDown(global::System.Windows.Input.KeyEventArgs e)
    {
        if (e is not null && !e.Handled && e.Key == Key.Escape && ViewModel.IsInfoOpen)
        {
            ViewModel.IsInfoOpen = false;
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void UpdateTitle()
    {
        Title = ViewModel.S.AppName;
        global::System.Windows.Automation.AutomationProperties.SetName(this, ViewModel.S.AppName);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CardViewModel.S))
        {
            UpdateTitle();
        }

        if (e.PropertyName != nameof(CardViewModel.Page))
        {
            return;
        }

        PageContent.Opacity = 0;
        KidsMotion.FadeTo(PageContent, 1.0, MotionSettings.Current.DurationMs(Logic.MotionInteraction.Error), null);
        Dispatcher.BeginInvoke(new Action(NotifyRendered), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void NotifyRendered() => PageRendered?.Invoke(this, EventArgs.Empty);
}

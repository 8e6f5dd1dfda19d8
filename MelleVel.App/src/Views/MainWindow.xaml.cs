/*
 * Hosts the app's main window: it mirrors MainViewModel navigation into the page host, highlights
 * the nav button for the active section and shows a busy overlay whose card fades in only after a
 * short delay. The constructor wires view model and window events. OnLoaded applies the saved
 * theme, then fixes the window size against the screen work area. OnClosed unhooks those handlers
 * and commits pending removals. A GrownUpsView is kept while moving between its own inner pages
 * and is dropped when any other page is shown. The "follow system" theme runs a SystemThemeWatcher
 * that is unwatched before another theme is applied and on close.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Views.GrownUps;
using MelleVel.App.Views.Home;
using MelleVel.App.Views.Library;
using MelleVel.App.Presentation;
using MelleVel.App.Logic;
using MelleVel.App.Themes;
using Wpf.Ui.Appearance;

namespace MelleVel.App.Views;

internal partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>The minimum client area inside the window frame.</summary>
    private const double ClientWidth = 900, ClientHeight = 600;
    /// <summary>
    /// Delay before the busy card fades in. If BusyText clears within this time, only the empty
    /// overlay layer was shown and the card never became visible.
    /// </summary>
    private static readonly TimeSpan BusyDelay = TimeSpan.FromMilliseconds(300);
    private readonly MainViewModel _viewModel;
    private readonly ITrailControl _trails;
    private readonly TrailCustomizationStore _trailStore;
    private readonly OperationQueue _queue;
    /// <summary>
    /// Only passed on to the trail editor and grown-ups pages; this window does not read it itself.
    /// </summary>
    private readonly bool _screenshot;
    private readonly System.Windows.Threading.DispatcherTimer _busyDelay;
    /// <summary>
    /// The live grown-ups view, reused for its inner pages. It is null while Preferences, Library,
    /// Trails or Home is shown, which also tells ShowCurrentView whether Home is being reached by
    /// returning from it.
    /// </summary>
    private GrownUpsView? _grownUps;
    /// <summary>
    /// True while SystemThemeWatcher is watching this window, so the watch is removed once before
    /// another theme is applied and again when the window closes.
    /// </summary>
    private bool _watchingTheme;

    public MainWindow(MainViewModel viewModel, ITrailControl trails, TrailCustomizationStore trailStore, OperationQueue queue, bool screenshot)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _trails = trails ?? throw new ArgumentNullException(nameof(trails));
        _trailStore = trailStore ?? throw new ArgumentNullException(nameof(trailStore));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _screenshot = screenshot;
        DataContext = viewModel;
        InitializeComponent();
        // Restores the saved theme index. OnThemeChanged ignores this selection because the window
        // is not loaded yet, and OnLoaded applies it instead.
        ThemeChoice.SelectedIndex = FluentPreferences.Read();
        // Created on this window's dispatcher, so Tick runs on the UI thread and can animate
        // BusyCard.
        _busyDelay = new(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher) { Interval = BusyDelay };
        _busyDelay.Tick += (_, _) =>
        {
            // One-shot: stopped on the first tick, so the fade starts once per busy period.
            _busyDelay.Stop();
            KidsMotion.FadeTo(BusyCard, 1, MotionSettings.Current.DurationMs(MotionInteraction.CardEnter));
        };
        if (viewModel.PreviewHighContrast)
        {
            Resources.MergedDictionaries.Add(KidsThemeResources.Create(true, false));
        }
        // Shows the initial page without moving focus, before the navigation handlers are
        // subscribed.
        ShowCurrentView(moveFocus: false);
        viewModel.ActivationRequested += OnActivationRequested;
        viewModel.NavigationChanged += OnNavigationChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        // Keeps the view model's DPI scale current when the window moves to a display with another
        // DPI; OnLoaded sets the first value.
        DpiChanged += (_, e) => viewModel.SetDpiScale(e.NewDpi.DpiScaleX);
        PreviewKeyDown += OnPreviewKeyDown;
        Closed += OnClosed;
    }

    private void OpenSettings(object sender, RoutedEventArgs e) => _viewModel.ShowGrownUps(GrownUpsPage.Preferences);

    private void OnMoreCursorsInteraction(object sender, RoutedEventArgs e) => UpdateMoreCursorsInteraction();

    private void OnMoreCursorsMotionChanged(object? sender, EventArgs e) => UpdateMoreCursorsInteraction();

    /// <summary>
    /// Active means hovered or holding keyboard focus. With animation on, the arrow slides to (2,
    /// -2) when active and back to (0, 0) otherwise. The brushes come from system colors under high
    /// contrast and from theme resources otherwise. This runs on pointer and focus changes, on
    /// MotionSettings changes and once on load.
    /// </summary>
    private void UpdateMoreCursorsInteraction()
    {
        var active = MoreCursorsButton.IsMouseOver || MoreCursorsButton.IsKeyboardFocusWithin;
        var duration = MotionSettings.Current.DurationMs(MotionInteraction.ButtonHover);
        if (MotionSettings.Animate)
        {
            MoreCursorsArrowShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                KidsMotion.To(active ? 2 : 0, duration, MotionEasing.Standard));
            MoreCursorsArrowShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                KidsMotion.To(active ? -2 : 0, duration, MotionEasing.Standard));
        }
        else
        {
            // With motion disabled, the arrow is never shifted, even while the button is active.
            KidsMotion.SetNow(MoreCursorsArrowShift, System.Windows.Media.TranslateTransform.XProperty, 0);
            KidsMotion.SetNow(MoreCursorsArrowShift, System.Windows.Media.TranslateTransform.YProperty, 0);
        }
        // High contrast uses system brushes so the colors follow the user's contrast theme.
        // FindResource throws if a theme key is missing.
        var highContrast = MotionSettings.Current.HighContrast;
        MoreCursorsSurface.Background = highContrast
            ? SystemColors.WindowBrush
            : (System.Windows.Media.Brush)FindResource(active ? "SubtleFillColorSecondaryBrush" : "CardBackgroundFillColorDefaultBrush");
        MoreCursorsSurface.BorderBrush = highContrast
            ? (active ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush)
            : (System.Windows.Media.Brush)FindResource(active ? "SystemAccentColorPrimaryBrush" : "CardStrokeColorDefaultBrush");
        MoreCursorsArrow.Foreground = highContrast
            ? (active ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush)
            : (System.Windows.Media.Brush)FindResource(active ? "SystemAccentColorPrimaryBrush" : "TextFillColorSecondaryBrush");
    }

    private void OnThemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The null check covers SelectionChanged firing while InitializeComponent is still
        // building the tree. Changes made before load are left for OnLoaded to apply.
        if (!IsLoaded || ThemeChoice is null)
        {
            return;
        }
        ApplyThemeChoice();
        FluentPreferences.Save(ThemeChoice.SelectedIndex);
    }

    /// <summary>
    /// Index 2 follows the system theme and keeps watching it for changes, index 1 is Light, and
    /// any other index is Dark. Any earlier watch is removed first, so at most one watch is active.
    /// </summary>
    private void ApplyThemeChoice()
    {
        if (_watchingTheme)
        {
            SystemThemeWatcher.UnWatch(this);
        }
        _watchingTheme = false;
        if (ThemeChoice.SelectedIndex == 2)
        {
            ApplicationThemeManager.ApplySystemTheme();
            SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.None, true);
            _watchingTheme = true;
            return;
        }
        var theme = ThemeChoice.SelectedIndex == 1
            ? ApplicationTheme.Light : ApplicationTheme.Dark;
        ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.None, true);
    }

    /// <summary>
    /// Closing is refused while the view model is changing system state. base.OnClosing lets
    /// Closing handlers cancel as well, so the watcher is released only once the close really
    /// proceeds.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_viewModel.IsChangingSystem)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
        if (!e.Cancel && _watchingTheme)
        {
            SystemThemeWatcher.UnWatch(this);
            _watchingTheme = false;
        }
    }

    /// <summary>
    /// Runs after the first layout, so the actual sizes measured below exist. A system
    /// high-contrast mode overrides whatever theme ApplyThemeChoice just applied.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MotionSettings.Changed += OnMoreCursorsMotionChanged;
        UpdateMoreCursorsInteraction();
        ApplyThemeChoice();
        if (SystemParameters.HighContrast)
        {
            ApplicationThemeManager.Apply(ApplicationTheme.HighContrast, Wpf.Ui.Controls.WindowBackdropType.None, false);
        }
        _viewModel.SetDpiScale(System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
        // Frame size is the window size minus the root content size. For example, a 916 wide
        // window around a 900 wide Root gives 16, so MinWidth becomes 916 unless the work area is
        // narrower.
        var chrome = Math.Max(0, ActualWidth - Root.ActualWidth);
        var frame = Math.Max(0, ActualHeight - Root.ActualHeight);
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(ClientWidth + chrome, work.Width);
        MinHeight = Math.Min(ClientHeight + frame, work.Height);
        // Switches from content sizing to a fixed size at the current size, clamped to the work
        // area. Root's explicit size is then cleared so it stretches with the window.
        SizeToContent = SizeToContent.Manual;
        Width = Math.Min(ActualWidth, work.Width);
        Height = Math.Min(ActualHeight, work.Height);
        Root.Width = double.NaN;
        Root.Height = double.NaN;
        // Moves the window back inside the work area if it starts left of or above it, keeping the
        // title bar reachable.
        if (Left < work.Left)
        {
            Left = work.Left;
        }
        if (Top < work.Top)
        {
            Top = work.Top;
        }
    }

    private void OnNavigationChanged(object? sender, EventArgs e) => ShowCurrentView(moveFocus: true);

    /// <summary>
    /// Settings is highlighted only on Preferences, Trails only on Trails, Library when
    /// IsLibrarySection is set and Home whenever grown-ups is not shown. Preferences, Library and
    /// Trails each load a fresh page. Other grown-ups pages reuse the existing GrownUpsView. Focus
    /// moves are posted at Loaded priority so the new page is in the tree first.
    /// </summary>
    private void ShowCurrentView(bool moveFocus)
    {
        SettingsNav.Appearance = _viewModel.IsGrownUps && _viewModel.Page == GrownUpsPage.Preferences
            ? Wpf.Ui.Controls.ControlAppearance.Primary
            : Wpf.Ui.Controls.ControlAppearance.Transparent;
        HomeNav.Appearance = _viewModel.IsGrownUps ? Wpf.Ui.Controls.ControlAppearance.Transparent : Wpf.Ui.Controls.ControlAppearance.Primary;
        LibraryNav.Appearance = _viewModel.IsLibrarySection
            ? Wpf.Ui.Controls.ControlAppearance.Primary
            : Wpf.Ui.Controls.ControlAppearance.Transparent;
        TrailsNav.Appearance = _viewModel.IsGrownUps && _viewModel.Page == GrownUpsPage.Trails
            ? Wpf.Ui.Controls.ControlAppearance.Primary
            : Wpf.Ui.Controls.ControlAppearance.Transparent;
        // Sets the slide direction for full page swaps. A new GrownUpsView always enters forward
        // and Home always enters back.
        var forward = _viewModel.NavigationForward;
        if (_viewModel.IsGrownUps)
        {
            if (_viewModel.Page == GrownUpsPage.Preferences)
            {
                _grownUps = null;
                Host.Navigate(new SettingsView(_viewModel), forward ? PageDirection.Forward : PageDirection.Back);
                return;
            }
            if (_viewModel.Page == GrownUpsPage.Library)
            {
                _grownUps = null;
                var view = new LibraryCatalogView(_viewModel);
                Host.Navigate(view, forward ? PageDirection.Forward : PageDirection.Back);
                if (moveFocus)
                {
                    Dispatcher.BeginInvoke(view.FocusSearch, System.Windows.Threading.DispatcherPriority.Loaded);
                }
                return;
            }
            if (_viewModel.Page == GrownUpsPage.Trails)
            {
                _grownUps = null;
                var trails = new TrailEditorPage(_viewModel, _trails, _trailStore, _queue, _screenshot);
                Host.Navigate(trails, forward ? PageDirection.Forward : PageDirection.Back);
                if (moveFocus)
                {
                    Dispatcher.BeginInvoke(() => trails.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                return;
            }
            // The existing view switches its inner page and handles direction and focus itself.
            if (_grownUps is not null)
            {
                _grownUps.ShowPage(_viewModel.Page, forward, moveFocus);
                return;
            }
            var grownUpsView = new GrownUpsView(_viewModel, _trails, _trailStore, _queue, _screenshot);
            _grownUps = grownUpsView;
            Host.Navigate(grownUpsView, PageDirection.Forward);
            if (moveFocus)
            {
                Dispatcher.BeginInvoke(grownUpsView.FocusCurrentPage, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return;
        }
        // Taken before clearing, so HomeView can pick its focus target when coming back from the
        // grown-ups view.
        var returning = _grownUps is not null;
        _grownUps = null;
        var home = new HomeView(_viewModel);
        Host.Navigate(home, PageDirection.Back);
        if (moveFocus)
        {
            Dispatcher.BeginInvoke(() => home.FocusEntry(returning), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Back keys work only in grown-ups: Escape, Alt+Left (which arrives as Key.System with
    /// SystemKey Left) and BrowserBack. They are blocked while BusyText is set and skipped if an
    /// earlier handler already handled the key.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_viewModel.IsGrownUps || e.Handled)
        {
            return;
        }
        if ((e.Key == Key.Escape
            || (e.Key == Key.System && e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            || e.Key == Key.BrowserBack)
            && _viewModel.BusyText is null)
        {
            e.Handled = true;
            _viewModel.GrownUpsBackCommand.Execute(null);
        }
    }

    /// <summary>
    /// Only BusyText matters. A null value cancels the pending fade and hides the overlay. A
    /// non-null value with the overlay hidden shows the layer with a transparent card and starts
    /// the delay. A change from one busy text to another while visible leaves the layer and timer
    /// alone.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.BusyText))
        {
            return;
        }
        if (_viewModel.BusyText is null)
        {
            _busyDelay.Stop();
            BusyLayer.Visibility = Visibility.Collapsed;
        }
        else if (BusyLayer.Visibility != Visibility.Visible)
        {
            BusyCard.Opacity = 0;
            BusyLayer.Visibility = Visibility.Visible;
            _busyDelay.Start();
        }
    }

    /// <summary>
    /// MotionSettings.Changed is static, so it must be unsubscribed or it would keep this closed
    /// window referenced.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        MotionSettings.Changed -= OnMoreCursorsMotionChanged;
        _busyDelay.Stop();
        _viewModel.ActivationRequested -= OnActivationRequested;
        _viewModel.NavigationChanged -= OnNavigationChanged;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.CommitPendingRemovalsNow();
    }

    /// <summary>
    /// Shows the window in the taskbar, restores it if minimized and activates it. Setting Topmost
    /// and clearing it again raises the window above others without leaving it pinned on top.
    /// </summary>
    private void OnActivationRequested(object? sender, EventArgs e)
    {
        ShowInTaskbar = true;
        ShowActivated = true;
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }
}

/*
 * Hosts the grown-ups pages in a navigating container. ShowPage builds a new page for a
 * GrownUpsPage value and navigates forward or back, but does nothing if that page is already
 * shown. Create gives every page the shared MainViewModel; the trail control, store, queue and
 * screenshot flag go only to TrailEditorPage. Focus is moved at Loaded dispatcher priority, so the
 * new page is in place before a focus attempt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views.GrownUps;

internal partial class GrownUpsView : UserControl
{
    private readonly MainViewModel _viewModel;
    private readonly ITrailControl _trails;
    private readonly TrailCustomizationStore _store;
    private readonly OperationQueue _queue;
    private readonly bool _screenshot;
    /// <summary>
    /// Starts as null, so the constructor's first ShowPage call always navigates. Later calls with
    /// the same page return early without rebuilding the page.
    /// </summary>
    private GrownUpsPage? _shown;

    /// <summary>
    /// Trail editing talks to Trails through the narrower ITrailControl view.
    /// </summary>
    public GrownUpsView(MainViewModel viewModel, ITrailControl trails, TrailCustomizationStore store,
        OperationQueue queue, bool screenshot)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _trails = trails ?? throw new ArgumentNullException(nameof(trails));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _screenshot = screenshot;
        DataContext = viewModel;
        InitializeComponent();
        // The view model's current page is shown without moving focus.
        ShowPage(viewModel.Page);
    }

    public void ShowPage(GrownUpsPage page, bool forward = true, bool moveFocus = false)
    {
        if (_shown == page)
        {
            return;
        }

        _shown = page;
        // A new instance is built on every change, so a page keeps no state between visits.
        var content = Create(page);
        Pages.Navigate(content, forward ? PageDirection.Forward : PageDirection.Back);

        if (moveFocus)
        {
            FocusInto(content);
        }
    }

    public void FocusCurrentPage()
    {
        // Does nothing when the current content is not a FrameworkElement.
        if (Pages.Content is FrameworkElement view)
        {
            FocusInto(view);
        }
    }

    private FrameworkElement Create(GrownUpsPage page)
    {
        switch (page)
        {
            case GrownUpsPage.Item:
                return new ItemPage(_viewModel);
            case GrownUpsPage.Preferences:
                return new PreferencesPage(_viewModel);
            case GrownUpsPage.Trails:
                return new TrailEditorPage(_viewModel, _trails, _store, _queue, _screenshot);
            case GrownUpsPage.ResetWarning:
                return new ResetPage(_viewModel);
            case GrownUpsPage.Privacy:
                return new PrivacyPage(_viewModel);
            case GrownUpsPage.About:
                return new AboutPage(_viewModel);
            case GrownUpsPage.Limits:
                return new LimitsPage(_viewModel);
            case GrownUpsPage.Language:
                return new LanguagePage(_viewModel);
            // Library and any value not listed above both open LibraryPage.
            default:
                return new LibraryPage(_viewModel);
        }
    }

    private void FocusInto(FrameworkElement view)
    {
        var _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // If the page is not loaded when the callback runs, focus is not set and the attempt
            // is not repeated.
            if (!view.IsLoaded)
            {
                return;
            }

            // The preferred target is used only if its Focus call succeeds; for example, ResetPage
            // points to BackButton. If that call fails, focus falls through to the page's first
            // focusable element.
            if (view is IFocusTarget { PreferredFocus: { } preferred } && preferred.Focus())
            {
                return;
            }

            // Without a preferred target, enter the first focusable element of the page.
            view.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}

using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>
/// Settings confirmation kept behind a dedicated page rather than a full-window modal.
/// Initial focus goes to the back control.
/// </summary>
internal partial class ResetPage : UserControl, IFocusTarget
{
    /// <summary>
    /// Fixed page with no key handling of its own; the host asks IFocusTarget where focus lands on
    /// arrival.
    /// </summary>
    public ResetPage(Presentation.MainViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so bindings resolve against the view model
        // on first load.
        DataContext = viewModel;
        InitializeComponent();
    }

    public System.Windows.UIElement PreferredFocus => BackButton;
}

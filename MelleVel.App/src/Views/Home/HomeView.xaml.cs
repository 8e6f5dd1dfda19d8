using System.Windows.Controls;
using System.Windows.Input;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views.Home;

/// <summary>The kids' home: my cursors, the trail, back to normal and the way to the grown-ups pages.</summary>
internal partial class HomeView : UserControl
{
    public HomeView(MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Coming back from the grown-ups pages lands on their button, so the user is where they left;
    /// otherwise focus enters the page at its first control.
    /// </summary>
    public void FocusEntry(bool returning)
    {
        if (returning && GrownUpsButton.Focus())
        {
            return;
        }
        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }
}

using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>
/// The restriction notice is deliberately bounded rather than modal.
/// </summary>
internal partial class LimitsPage : UserControl
{
    /// <summary>
    /// Bounded notice page; focus entry is left to the host.
    /// </summary>
    public LimitsPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

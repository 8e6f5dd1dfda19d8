using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>
/// Reference pages are fixed text. Only the initial focus movement belongs to the host; no
/// ad hoc key handling or modal interaction is needed for normal availability.
/// </summary>
internal partial class PrivacyPage : UserControl
{
    /// <summary>
    /// Fixed reference text bound to the shared view model; the host moves focus to the first
    /// focusable element.
    /// </summary>
    public PrivacyPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

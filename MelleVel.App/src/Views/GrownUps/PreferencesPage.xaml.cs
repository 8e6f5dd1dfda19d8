using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>Preferences reached through the grown-ups view; the main window shows SettingsView instead.</summary>
internal partial class PreferencesPage : UserControl
{
    public PreferencesPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

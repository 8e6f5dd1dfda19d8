/*
 * Binds the settings markup to the main view model; there is no logic here.
 */
using System.Windows.Controls;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views;

/// <summary>Grown-ups settings; everything lives in SettingsView.xaml.</summary>
internal partial class SettingsView : UserControl
{
    public SettingsView(MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

/*
 * Shows the About page, bound to the shared MainViewModel passed in.
 */
using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

internal partial class AboutPage : UserControl
{
    public AboutPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

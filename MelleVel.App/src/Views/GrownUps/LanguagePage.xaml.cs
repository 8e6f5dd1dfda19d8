/*
 * Shows the Language page, bound to the shared MainViewModel passed in.
 */
using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

internal partial class LanguagePage : UserControl
{
    public LanguagePage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>The library item page: the pair's previews, size and actions.</summary>
internal partial class ItemPage : UserControl
{
    public ItemPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

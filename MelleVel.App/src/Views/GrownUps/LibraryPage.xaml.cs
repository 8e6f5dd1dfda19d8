using System.Windows.Controls;

namespace MelleVel.App.Views.GrownUps;

/// <summary>The library list reached through the grown-ups view; the main window shows LibraryCatalogView instead.</summary>
internal partial class LibraryPage : UserControl
{
    public LibraryPage(Presentation.MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}

using System.Windows.Controls;
using System.Windows.Input;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views.Library;

/// <summary>The grown-ups library: collections, search and the saved pairs.</summary>
internal partial class LibraryCatalogView : UserControl
{
    public LibraryCatalogView(MainViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    public void FocusSearch() => Keyboard.Focus(SearchBox);
}

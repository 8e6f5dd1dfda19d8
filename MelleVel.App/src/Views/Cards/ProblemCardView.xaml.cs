using System.Windows;
using MelleVel.App.Controls.Kids;

namespace MelleVel.App.Views.Cards;

/// <summary>
/// Close is focused once the card is loaded and visible, but only while its window is active.
/// </summary>
internal partial class ProblemCardView : System.Windows.Controls.UserControl
{
    public ProblemCardView()
    {
        InitializeComponent();
        Loaded += (_, _) => FocusClose();
        // A new DataContext on an already loaded card re-focuses Close, because Loaded will not
        // fire again.
        DataContextChanged += (_, _) => { if (IsLoaded) FocusClose(); };
    }

    private void FocusClose()
    {
        // Deferred to Input priority so visibility and layout are settled before the check.
        Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded && CloseButton.IsVisible &&
                (Window.GetWindow(this)?.IsActive ?? false))
            {
                CloseButton.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}

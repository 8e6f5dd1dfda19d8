/*
 * Shows message, about and cursor editor windows modally. Each window is centred over the owner
 * when that window is visible, otherwise on the screen. The owner is fetched on every call, so it
 * reflects whatever window the function returns at that moment. DialogShown passes each window
 * once its content renders. ShowMessage reads the choice after the window closes.
 */
using System;
using System.Windows;
using MelleVel.App.Views;

namespace MelleVel.App.Presentation
{
    internal sealed class DialogService
    {
        private readonly Func<Window> _owner;

        public DialogService(Func<Window> owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public event EventHandler<Window> DialogShown;

        public MessageChoice ShowMessage(MessageViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));
            ShowModal(new MessageWindow(viewModel));
            return viewModel.Choice;
        }

        public void ShowAbout(AboutViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));
            ShowModal(new AboutWindow(viewModel));
        }

        public void ShowCursorEditor(CursorArtEditor editor)
        {
            if (editor == null) throw new ArgumentNullException(nameof(editor));
            ShowModal(new CursorArtEditorWindow(editor));
        }

        private void ShowModal(Window window)
        {
            Window owner = _owner();
            // A hidden or missing owner is not attached.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Subscribed per window, so listeners receive the actual dialog instance.
            window.ContentRendered += (_, __) => DialogShown?.Invoke(this, window);
            // ShowDialog blocks until the window closes, which is why callers can read results
            // right after ShowModal returns.
            window.ShowDialog();
        }
    }
}

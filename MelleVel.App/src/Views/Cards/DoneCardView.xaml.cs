using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views.Cards;

/// <summary>
/// Confetti begins only after the real Done card becomes visible. Focus is then given to Close, while
/// Undo remains reachable and shows its own countdown progress.
/// </summary>
internal partial class DoneCardView : UserControl
{
    private DoneCardViewModel? _viewModel;
    private bool _celebrated;

    public DoneCardView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // A new view model resets the one-shot flag so it celebrates once too.
            _viewModel = e.NewValue as DoneCardViewModel;
            _celebrated = false;
            if (IsLoaded) Celebrate();
        };
        Loaded += (_, _) => Celebrate();

        // Hover and keyboard focus are separate pause reasons, so leaving with the mouse does not
        // resume while Undo still has focus.
        UndoButton.MouseEnter += (_, _) => _viewModel?.SetPaused(Logic.UndoPause.Hover, true);
        UndoButton.MouseLeave += (_, _) => _viewModel?.SetPaused(Logic.UndoPause.Hover, false);
        UndoButton.IsKeyboardFocusWithinChanged += (_, e) => _viewModel?.SetPaused(Logic.UndoPause.Focus, (bool)e.NewValue);
        Ring.Completed += (_, _) => _viewModel?.RingCompleted();
    }

    private void Celebrate()
    {
        // Runs at most once per view model, whether triggered by Loaded or a later DataContext
        // change.
        if (_celebrated || _viewModel is null) return;
        _celebrated = true;
        Cheer.Bounce();
        Burst.Play();
        _viewModel.Start();
        // Close gets focus after the burst, followed by a one-shot announcement for
        // screen-reader users.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            if (CloseButton.IsVisible)
            {
                // Focus is never pulled into an inactive window, but the announcement still goes
                // out.
                if (Window.GetWindow(this)?.IsActive ?? false)
                {
                    Keyboard.Focus(CloseButton);
                }
            }
            Announce(_viewModel?.S.KidsDoneAnnouncement);
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Gives screen-reader users a deliberate confirmation through a single live-region event.
    /// </summary>
    private void Announce(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Announcement.Text = text;
        AutomationProperties.SetName(Announcement, text);
        // Without a listening screen reader no peer is created; the text and name are still set.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        // Uses the existing peer when there is one, otherwise creates it so the event can be
        // raised.
        var peer = UIElementAutomationPeer.FromElement(Announcement)
                   ?? UIElementAutomationPeer.CreatePeerForElement(Announcement);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}

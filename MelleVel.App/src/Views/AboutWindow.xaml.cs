/*
 * Shows the about dialog bound to its view model; it closes when the view model raises
 * CloseRequested or Escape is pressed, and _closing keeps a second request from calling Close
 * again.
 */
using MelleVel.App.Hosting;
using MelleVel.App.Presentation;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;

namespace MelleVel.App.Views;

internal partial class AboutWindow : Window
{
    private bool _closing;

    public AboutWindow(AboutViewModel viewModel)
    {
        if (viewModel is null)
            throw new ArgumentNullException(nameof(viewModel));

        DataContext = viewModel;
        InitializeComponent();

        EventHandler close = (_, _) => CloseOnce();
        viewModel.CloseRequested += close;
        // Unsubscribing on Closed stops the view model from calling into a window that has already
        // closed.
        Closed += (_, _) => viewModel.CloseRequested -= close;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Set only when the close is not cancelled, so a vetoed close can be requested again.
        if (!e.Cancel) _closing = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape || e.Handled) return;
        e.Handled = true;
        CloseOnce();
    }

    private void CloseOnce()
    {
        if (!_closing) Close();
    }
}

/*
 * Shows a MessageViewModel and closes on Escape or when the view model raises CloseRequested.
 * _closing is set once a close is not cancelled, so neither path calls Close a second time. Danger
 * prompts that have a secondary choice move focus and default-button status away from the primary
 * button.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MelleVel.App.Presentation;

namespace MelleVel.App.Views;

/// <summary>In-app message dialog; closes on Escape or when its view model asks.</summary>
internal partial class MessageWindow : Window
{
    /// <summary>
    /// Set only after a close passes the Closing handlers uncancelled; it blocks repeated Close
    /// calls.
    /// </summary>
    private bool _closing;

    public MessageWindow(MessageViewModel viewModel)
    {
        if (viewModel is null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }
        DataContext = viewModel;
        InitializeComponent();
        if (viewModel.PrimaryIsDanger)
        {
            PrimaryButton.Style = (Style)FindResource("Button.DangerSolid");
        }
        viewModel.CloseRequested += OnCloseRequested;
        // Unsubscribes on close so the view model stops calling into a closed window.
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
        Loaded += (_, _) =>
        {
            // Safe-default focus: destructive prompts should not be one Enter away.
            if (viewModel.PrimaryIsDanger && viewModel.HasSecondary)
            {
                PrimaryButton.IsDefault = false;
                SecondaryButton.Focus();
            }
            else
            {
                PrimaryButton.Focus();
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel)
        {
            _closing = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape || e.Handled)
        {
            return;
        }
        e.Handled = true;
        if (!_closing)
        {
            Close();
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Requests that arrive before load or during closing are ignored.
        if (IsLoaded && !_closing)
        {
            Close();
        }
    }
}

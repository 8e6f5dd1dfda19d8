using System;
using System.Windows;
using System.Windows.Input;
using MelleVel.App.Presentation;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Views;

/// <summary>Turns, flips and moves the click point of one saved cursor (<see cref="CursorArtEditor"/>).</summary>
internal partial class CursorArtEditorWindow : Window
{
    // A press this close to the dot, in pixels, moves the click point instead of turning.
    private const double DotReach = 12;

    private readonly CursorArtEditor _editor;
    private bool _movingDot;
    private double _startAngle;
    private double _startPointer;

    public CursorArtEditorWindow(CursorArtEditor editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        DataContext = editor;
        InitializeComponent();
        Loaded += (_, _) => Stage.Focus();
    }

    private void OnStageDown(object sender, MouseButtonEventArgs e)
    {
        Stage.Focus();
        var edit = _editor.Edit;
        var point = e.GetPosition(Stage);
        var dx = point.X - edit.HotspotX * Stage.ActualWidth;
        var dy = point.Y - edit.HotspotY * Stage.ActualHeight;
        _movingDot = dx * dx + dy * dy <= DotReach * DotReach;
        _startAngle = edit.Angle;
        _startPointer = PointerAngle(point);
        Stage.CaptureMouse();
        OnStageMove(sender, e);
        e.Handled = true;
    }

    private void OnStageMove(object sender, MouseEventArgs e)
    {
        // Only a press on the picture starts a drag; it holds the mouse until release.
        if (!Stage.IsMouseCaptured) return;
        var edit = _editor.Edit;
        var point = e.GetPosition(Stage);
        if (_movingDot)
        {
            _editor.SetEdit(new CursorEdit(edit.Angle, edit.FlipX, edit.FlipY,
                Clamp(point.X / Stage.ActualWidth), Clamp(point.Y / Stage.ActualHeight)));
        }
        else
        {
            Turn(_startAngle + PointerAngle(point) - _startPointer);
        }
    }

    private void OnStageUp(object sender, MouseButtonEventArgs e) => Stage.ReleaseMouseCapture();

    private void OnStageKey(object sender, KeyEventArgs e)
    {
        double step = e.Key switch { Key.Left or Key.Up => -1, Key.Right or Key.Down => 1, _ => 0 };
        if (step == 0) return;
        Turn(_editor.Edit.Angle + step);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape closes, as in the About window.
        if (e.Key != Key.Escape || e.Handled) return;
        e.Handled = true;
        Close();
    }

    private void Turn(double angle)
    {
        var edit = _editor.Edit;
        _editor.SetEdit(edit.WithOrientation(angle, edit.FlipX, edit.FlipY));
    }

    /// <summary>The pointer's direction from the picture's centre, in degrees, clockwise on screen.</summary>
    private double PointerAngle(Point point) =>
        Math.Atan2(point.Y - Stage.ActualHeight / 2, point.X - Stage.ActualWidth / 2) * 180 / Math.PI;

    private static double Clamp(double n) => Math.Max(0, Math.Min(1, n));
}

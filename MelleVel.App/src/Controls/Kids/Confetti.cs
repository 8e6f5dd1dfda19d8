/*
 * Builds a fixed set of confetti images from ConfettiLayout, which receives the mascot bounds, the
 * piece size and a constant seed, so the same inputs always give the same pieces. Play clears the
 * canvas and, when motion settings allow, starts a fall, a tumble and a fade for each piece,
 * removing each image when its fade completes. ShowStill clears the canvas and draws one frozen
 * frame instead. Loading plays only when PlayOnLoad is set, and unloading clears all pieces.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids;

/// <summary>Deterministic confetti pieces ([ConfettiLayout]) around the mascot bounds, played on
/// load over a fixed 1.2 s fall or shown frozen at any point of it. Settings' Confetti switch wins;
/// pieces are decorative and removed as their fade-out completes.</summary>
internal sealed class Confetti : Canvas
{
    /// <summary>
    /// Defaults to a 200 by 200 rectangle at the origin when nothing is bound.
    /// </summary>
    public static readonly DependencyProperty MascotBoundsProperty = DependencyProperty.Register(
        nameof(MascotBounds), typeof(Rect), typeof(Confetti), new FrameworkPropertyMetadata(new Rect(0, 0, 200, 200)));

    public static readonly DependencyProperty PieceSizeProperty = DependencyProperty.Register(
        nameof(PieceSize), typeof(double), typeof(Confetti), new FrameworkPropertyMetadata(ConfettiLayout.DefaultPieceSize));

    public static readonly DependencyProperty PlayOnLoadProperty = DependencyProperty.Register(
        nameof(PlayOnLoad), typeof(bool), typeof(Confetti), new FrameworkPropertyMetadata(false));

    public Confetti()
    {
        // Pointer and focus input pass through the decoration to whatever lies beneath.
        IsHitTestVisible = false;
        Focusable = false;
        // Visibility comes from a resource, so resources can hide the decoration without any
        // change to Play.
        SetResourceReference(VisibilityProperty, "Kids.Visibility.Decor");
        Loaded += (s, e) => { if (PlayOnLoad) { Play(); } };
        Unloaded += (s, e) => Children.Clear();
    }

    public Rect MascotBounds
    {
        get => (Rect)GetValue(MascotBoundsProperty);
        set => SetValue(MascotBoundsProperty, value);
    }

    public double PieceSize
    {
        get => (double)GetValue(PieceSizeProperty);
        set => SetValue(PieceSizeProperty, value);
    }

    public bool PlayOnLoad
    {
        get => (bool)GetValue(PlayOnLoadProperty);
        set => SetValue(PlayOnLoadProperty, value);
    }

    /// <summary>The layout of the pieces around the mascot bounds (empty bounds count as 1x1).</summary>
    private IReadOnlyList<ConfettiPiece> Layout()
    {
        var bounds = MascotBounds;
        return ConfettiLayout.Around(
            new LayoutRect(bounds.X, bounds.Y, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)),
            PieceSize, ConfettiLayout.DefaultSeed);
    }

    private Image CreatePiece(ConfettiPiece piece)
    {
        var image = new Image { Width = piece.Size, Height = piece.Size };
        // A missing image resource leaves Source null, so the piece is added but draws nothing.
        image.Source = TryFindResource("Kids.Image.Confetti." + piece.Shape) as ImageSource;
        image.IsHitTestVisible = false;
        // Pieces are positioned by their centre: a piece of size 16 centred at 100 gets
        // Canvas.Left 92.
        SetLeft(image, piece.CenterX - piece.Size / 2);
        SetTop(image, piece.CenterY - piece.Size / 2);
        return image;
    }

    private static Duration Ms(int ms)
    {
        return new Duration(TimeSpan.FromMilliseconds(ms));
    }

    public void Play()
    {
        // Clearing first means a replay never stacks bursts, and a disabled burst still removes
        // the previous one.
        Children.Clear();
        // Settings' Confetti switch and instant motion silence the burst.
        if (!MotionSettings.Current.AllowsConfetti || MotionSettings.Instant)
        {
            return;
        }

        foreach (var piece in Layout())
        {
            var image = CreatePiece(piece);
            Children.Add(image);
            var rotate = new RotateTransform();
            // Each piece starts 12 above its place and falls 76, so it ends 64 below it; ShowStill
            // uses the same -12 + 76 * fraction path scaled linearly.
            var translate = new TranslateTransform(0, MotionSpec.ConfettiFromY);
            // Rotation comes first in the group, so the piece spins about its own centre and the
            // following translation moves it straight down in canvas space whatever its angle.
            image.RenderTransform = new TransformGroup { Children = { rotate, translate } };
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            // Key-frame animations without a From start from the current value, so the fall begins
            // at the translate's initial ConfettiFromY and the tumble at angle 0.
            var fall = new DoubleAnimationUsingKeyFrames { Duration = Ms(MotionSpec.SuccessMs) };
            fall.KeyFrames.Add(new SplineDoubleKeyFrame(MotionSpec.ConfettiToY, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionSpec.SuccessMs)), KidsMotion.Spline(MotionEasing.Fall)));
            var tumble = new DoubleAnimationUsingKeyFrames { Duration = Ms(MotionSpec.SuccessMs) };
            tumble.KeyFrames.Add(new SplineDoubleKeyFrame(piece.EndRotation, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionSpec.SuccessMs)), KidsMotion.Spline(MotionEasing.Fall)));
            var fade = new DoubleAnimationUsingKeyFrames { Duration = Ms(MotionSpec.SuccessMs) };
            // Opacity is held at 1 until ConfettiFadeStartMs, then falls linearly to 0 at
            // SuccessMs.
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionSpec.ConfettiFadeStartMs))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionSpec.SuccessMs))));
            // The lambda captures this iteration's image, so each completion removes only its own
            // piece.
            fade.Completed += (s, e) => Children.Remove(image);
            translate.BeginAnimation(TranslateTransform.YProperty, fall);
            rotate.BeginAnimation(RotateTransform.AngleProperty, tumble);
            image.BeginAnimation(OpacityProperty, fade);
        }
    }

    public void ShowStill(double progress)
    {
        // Unlike Play, this reads no motion setting, and it applies the fraction linearly rather
        // than through the Fall spline, so a still frame need not match Play's frame at the same
        // moment.
        Children.Clear();
        // Progress is clamped to 0..1; for example 0.5 puts pieces at half their end rotation and
        // 26 below their place, since -12 + 38 = 26.
        var fraction = Math.Max(0.0, Math.Min(1.0, progress));
        foreach (var piece in Layout())
        {
            var image = CreatePiece(piece);
            var combo = new TransformGroup();
            combo.Children.Add(new RotateTransform(piece.EndRotation * fraction));
            combo.Children.Add(new TranslateTransform(0, MotionSpec.ConfettiFromY + 76 * fraction));
            image.RenderTransform = combo;
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            Children.Add(image);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new DecorativeAutomationPeer(this);
    }
}

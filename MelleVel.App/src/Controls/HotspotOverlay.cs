/*
 * Draws a press-point marker over a sample image: a white dot with an outline, with a smaller
 * accent-colored dot on top. FractionX and FractionY place it as fractions of the element's
 * rendered width and height. Each of the three properties is registered with AffectsRender, so
 * changing any of them re-runs OnRender. Until both fractions hold numbers, nothing is drawn.
 */
using System.Windows;
using System.Windows.Media;

namespace MelleVel.App.Controls;

/// <summary>
/// The effective press point on top of enlarged arrow samples (WCAG 1.4.1 "use of color":
/// the pin is a dot with a white halo, never color alone).
/// Clicks fall through (IsHitTestVisible=False) and the element is not focusable
/// (Focusable=False).
/// </summary>
internal sealed class HotspotOverlay : FrameworkElement
{
    /// <summary>
    /// NaN is the "no point" default, and OnRender draws nothing while either fraction is NaN.
    /// Values are not clamped, so a fraction outside 0 to 1 places the pin outside the element's
    /// bounds.
    /// </summary>
    public static readonly DependencyProperty FractionXProperty =
        DependencyProperty.Register(
            nameof(FractionX),
            typeof(double),
            typeof(HotspotOverlay),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FractionYProperty =
        DependencyProperty.Register(
            nameof(FractionY),
            typeof(double),
            typeof(HotspotOverlay),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(
            nameof(Accent),
            typeof(Brush),
            typeof(HotspotOverlay),
            new FrameworkPropertyMetadata(
                Brushes.DarkCyan,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// One pen is shared by every instance; it is frozen so that sharing it from a static field is
    /// allowed.
    /// </summary>
    private static readonly Pen Outline = CreateOutline();

    public HotspotOverlay()
    {
        // The overlay never receives input.
        IsHitTestVisible = false;
        Focusable = false;
    }

    public double FractionX
    {
        get => (double)GetValue(FractionXProperty);
        set => SetValue(FractionXProperty, value);
    }

    public double FractionY
    {
        get => (double)GetValue(FractionYProperty);
        set => SetValue(FractionYProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        double x = FractionX;
        double y = FractionY;
        // A zero-size element, for example one not yet measured, draws nothing.
        if (double.IsNaN(x) || double.IsNaN(y) || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        // Fractions scale by the rendered size: with FractionX 0.25, FractionY 0.5 and a 144 by
        // 144 element, the centre is at (36, 72).
        var point = new Point(x * ActualWidth, y * ActualHeight);
        // Drawn first, so the 5.5-radius halo with its outline sits under the accent dot.
        drawingContext.DrawEllipse(Brushes.White, Outline, point, 5.5, 5.5);
        // Half the halo's radius and without an outline, so a white ring stays visible around the
        // accent color.
        drawingContext.DrawEllipse(Accent, null, point, 2.75, 2.75);
    }

    private static Pen CreateOutline()
    {
        SolidColorBrush ink = new(Color.FromArgb(204, 15, 23, 42));
        // Freezing the brush before it goes into the pen lets the pen itself be frozen.
        ink.Freeze();
        Pen pen = new(ink, 1.25);
        pen.Freeze();
        return pen;
    }
}

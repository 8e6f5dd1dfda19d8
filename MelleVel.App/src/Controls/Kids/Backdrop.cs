/*
 * Paints a decorative layer of soft blobs and four-point sparkles directly into the drawing
 * context, picking a layout from Variant on each render. Both properties are registered with
 * AffectsRender, so changing either one triggers a redraw. OnRender clips to a rounded rectangle
 * of the element's actual size and hands off to one of three painters. Those painters build each
 * shape as a frozen StreamGeometry through the Blob and Sparkle helpers. The shapes are filled
 * with shared frozen brushes and have no outline.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace MelleVel.App.Controls.Kids;

// A decorative vector layer drawn under the content and clipped to a rounded
// rectangle of ClipRadius. The calm window variant draws fewer shapes along
// the top edge.
internal sealed class Backdrop : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change of Variant run OnRender again, and a different painter can be
    /// chosen there.
    /// </summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(BackdropVariant), typeof(Backdrop),
            new FrameworkPropertyMetadata(BackdropVariant.Window, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ClipRadiusProperty =
        DependencyProperty.Register(nameof(ClipRadius), typeof(double), typeof(Backdrop),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// These brushes are created and frozen once, then shared by every instance, so they cannot be
    /// modified later.
    /// </summary>
    private static readonly Brush Lavender = Frozen(Color.FromArgb(0x70, 0xcf, 0xbe, 0xf7));
    private static readonly Brush Pink = Frozen(Color.FromArgb(0x68, 0xf9, 0xcb, 0xea));
    private static readonly Brush Cyan = Frozen(Color.FromArgb(0x68, 0xbe, 0xec, 0xf8));
    private static readonly Brush SparkleViolet = Frozen(Color.FromArgb(0xb0, 0xc4, 0xa6, 0xf5));
    private static readonly Brush SparkleGold = Frozen(Color.FromArgb(0xb0, 0xee, 0xd0, 0x86));

    public Backdrop()
    {
        // Decoration only: no hit testing and no focus. Visibility follows the
        // shared decor resource.
        IsHitTestVisible = false;
        Focusable = false;
        SetResourceReference(VisibilityProperty, "Kids.Visibility.Decor");
    }

    public BackdropVariant Variant
    {
        get => (BackdropVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public double ClipRadius
    {
        get => (double)GetValue(ClipRadiusProperty);
        set => SetValue(ClipRadiusProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DecorativeAutomationPeer(this);

    /// <summary>
    /// The element asks for no space, so it never enlarges its parent. Its drawing size comes from
    /// ActualWidth and ActualHeight after arrange, for example when it is stretched across a Grid
    /// cell.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new Size(0, 0);

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Returning before PushClip keeps the clip push and Pop balanced while there is no
        // drawable area yet.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Shapes placed past the edges, such as the negative x in DrawCard, are cut off at this
        // rounded boundary.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), ClipRadius, ClipRadius));
        if (Variant == BackdropVariant.Window)
        {
            DrawWindow(dc, w, h, calm: false);
        }
        else if (Variant == BackdropVariant.WindowCalm)
        {
            DrawWindow(dc, w, h, calm: true);
        }
        else if (Variant == BackdropVariant.Card)
        {
            DrawCard(dc, w, h);
        }
        else
        {
            // Every variant not handled above draws as a tile, but only Tile itself gets the dot
            // grid.
            DrawTile(dc, w, h, dots: Variant == BackdropVariant.Tile);
        }

        dc.Pop();
    }

    private static void DrawWindow(DrawingContext dc, double w, double h, bool calm)
    {
        // The scale is the larger of w/1600 and h/1000, clamped to 0.45..0.75. At 800x600 that is
        // max(0.5, 0.6) = 0.6, at 1200x800 it is 0.8 clamped to 0.75, and at 400x300 it is 0.3
        // raised to 0.45.
        var s = Math.Max(0.45, Math.Min(0.75, Math.Max(w / 1600d, h / 1000d)));

        // In the calm variant this top-left blob sits higher and flatter, and the pink blob and
        // both sparkles are skipped.
        Blob(dc, Lavender, 70 * s, calm ? 60 * s : 190 * s, 150 * s, calm ? 120 * s : 160 * s, -35);
        if (!calm)
        {
            Blob(dc, Pink, 190 * s, 232 * s, 80 * s, 70 * s, 10);
            Sparkle(dc, SparkleViolet, 278 * s, 92 * s, 30 * s);
            Sparkle(dc, SparkleGold, 347 * s, 58 * s, 24 * s);
        }

        Blob(dc, Cyan, w - 90 * s, calm ? 40 * s : 110 * s, 150 * s, calm ? 110 * s : 140 * s, 30);
        if (!calm)
        {
            Blob(dc, Lavender, w - 30 * s, 258 * s, 75 * s, 68 * s, 0);
            Sparkle(dc, SparkleViolet, w - 317 * s, 100 * s, 30 * s);
            Sparkle(dc, SparkleGold, w - 253 * s, 55 * s, 22 * s);
        }

        // Bottom shapes are offset from h and right shapes from w, so each cluster stays pinned to
        // its corner as the element resizes.
        Blob(dc, Pink, 60 * s, h - 110 * s, 170 * s, 150 * s, -20);
        Blob(dc, Cyan, 212 * s, h - 90 * s, 78 * s, 64 * s, 8);
        Sparkle(dc, SparkleViolet, 133 * s, h - 265 * s, 28 * s);
        Sparkle(dc, SparkleGold, 209 * s, h - 215 * s, 30 * s);

        Blob(dc, Lavender, w - 110 * s, h - 80 * s, 190 * s, 150 * s, -40);
        Blob(dc, Pink, w - 123 * s, h - 226 * s, 80 * s, 68 * s, 12);
        Sparkle(dc, SparkleGold, w - 287 * s, h - 235 * s, 22 * s);
        Sparkle(dc, SparkleViolet, w - 238 * s, h - 180 * s, 28 * s);
    }

    private static void DrawCard(DrawingContext dc, double w, double h)
    {
        // Card shapes use fixed pixel sizes with no scale factor. Offsets such as -18 and w + 22
        // push blobs partly outside the clip.
        Blob(dc, Cyan, -18, h * 0.40, 118, 150, -12);
        Blob(dc, Pink, w + 22, h * 0.58, 112, 140, 16);
        Blob(dc, Lavender, 70, h + 10, 150, 70, -8);
        Blob(dc, Lavender, w - 10, 18, 84, 60, 24);
    }

    private static void DrawTile(DrawingContext dc, double w, double h, bool dots)
    {
        // Optional dot grid on a 31 px cell, then two corner blobs.
        if (dots)
        {
            // Unlike the static brushes, this brush is created and frozen anew on every render.
            Brush dot = Frozen(Color.FromArgb(0xff, 0xd9, 0xcf, 0xf4));
            // Dot centres start half a cell in, so a 100 px width gives x = 15.5, 46.5 and 77.5.
            for (double y = 15.5; y < h; y += 31)
            {
                for (double x = 15.5; x < w; x += 31)
                {
                    dc.DrawEllipse(dot, null, new Point(x, y), 1.6, 1.6);
                }
            }
        }

        // The tile scale depends on height only: h/190 clamped to 0.5..1. A height of 95 gives
        // 0.5, 150 gives about 0.79, and anything above 190 stays at 1.
        var s = Math.Max(0.5, Math.Min(1d, h / 190d));
        Blob(dc, Cyan, 10 * s, h - 30 * s, 62 * s, 58 * s, -25);
        Blob(dc, Pink, w - 12 * s, 26 * s, 58 * s, 54 * s, 20);
    }

    // Organic blob: a closed four-bezier shape around (cx, cy), rotated by angle.
    private static void Blob(DrawingContext dc, Brush brush, double cx, double cy, double rx, double ry, double angle)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            // The figure starts at the leftmost point and runs through top, right and bottom
            // segments back to it. Control factors slightly above 1 and unequal between sides make
            // the outline bulge unevenly.
            ctx.BeginFigure(new Point(cx - rx, cy), isFilled: true, isClosed: true);
            ctx.BezierTo(
                new Point(cx - rx, cy - ry * 0.62),
                new Point(cx - rx * 0.50, cy - ry * 1.05),
                new Point(cx + rx * 0.05, cy - ry),
                isStroked: true, isSmoothJoin: true);
            ctx.BezierTo(
                new Point(cx + rx * 0.62, cy - ry * 0.96),
                new Point(cx + rx * 1.06, cy - ry * 0.45),
                new Point(cx + rx, cy + ry * 0.05),
                isStroked: true, isSmoothJoin: true);
            ctx.BezierTo(
                new Point(cx + rx * 0.95, cy + ry * 0.60),
                new Point(cx + rx * 0.45, cy + ry * 1.02),
                new Point(cx - rx * 0.10, cy + ry * 0.95),
                isStroked: true, isSmoothJoin: true);
            ctx.BezierTo(
                new Point(cx - rx * 0.62, cy + ry * 0.90),
                new Point(cx - rx * 1.02, cy + ry * 0.55),
                new Point(cx - rx, cy),
                isStroked: true, isSmoothJoin: true);
        }

        // The rotation is in degrees around the blob's own centre, so the blob turns in place.
        geometry.Transform = new RotateTransform(angle, cx, cy);
        geometry.Freeze();
        dc.DrawGeometry(brush, null, geometry);
    }

    // Four-point sparkle of radius r around (cx, cy).
    private static void Sparkle(DrawingContext dc, Brush brush, double cx, double cy, double r)
    {
        // Control points only 0.16r from the centre pull each curve inward, giving narrow points.
        // The side points reach just 0.72r, so the sparkle is taller than it is wide.
        var arm = r * 0.16;
        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(cx, cy - r), isFilled: true, isClosed: true);
            ctx.QuadraticBezierTo(new Point(cx + arm, cy - arm), new Point(cx + r * 0.72, cy), isStroked: true, isSmoothJoin: true);
            ctx.QuadraticBezierTo(new Point(cx + arm, cy + arm), new Point(cx, cy + r), isStroked: true, isSmoothJoin: true);
            ctx.QuadraticBezierTo(new Point(cx - arm, cy + arm), new Point(cx - r * 0.72, cy), isStroked: true, isSmoothJoin: true);
            ctx.QuadraticBezierTo(new Point(cx - arm, cy - arm), new Point(cx, cy - r), isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        dc.DrawGeometry(brush, null, geometry);
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

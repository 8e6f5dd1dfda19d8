/*
 * Builds a dictionary of Kids.Brush overrides: a fixed dark palette of frozen brushes, or in high
 * contrast a mapping of every key onto a few Windows system brushes plus a collapsed decoration
 * visibility. Light mode without high contrast yields an empty dictionary, so nothing is
 * overridden. Solid colours, gradients and a tiled dot pattern are each built from hex strings and
 * frozen before being stored.
 */
using System.Windows;
using System.Windows.Media;

namespace MelleVel.App.Themes;

/// <summary>
/// Kids palette overrides: the dark palette, or for Windows High Contrast the active
/// Windows system brushes so custom WPF chrome never retains a Light/Dark palette
/// after HC is enabled.
/// </summary>
internal static class KidsThemeResources
{
    /// <summary>
    /// High contrast wins over the dark flag: when highContrast is true the dark argument is
    /// ignored.
    /// </summary>
    public static ResourceDictionary Create(bool highContrast, bool dark = false)
    {
        if (!highContrast)
            return dark ? CreateDark() : new();

        return CreateHighContrast();
    }

    private static ResourceDictionary CreateDark()
    {
        var d = new ResourceDictionary();
        void Set(string key, string color) => d["Kids.Brush." + key] = Solid(color);
        Set("Window", "#222229"); Set("Inset", "#292932");
        Set("Surface", "#2D2D35"); Set("Preview", "#363640");
        Set("Text", "#F3F2F6"); Set("TextSecondary", "#C3C0CB");
        Set("OnPrimary", "#FFFFFF"); Set("Link", "#B9A1FF");
        Set("Primary", "#7657D6");
        Set("PrimaryHover", "#8969E9");
        Set("PrimaryPressed", "#6345BD");
        Set("PrimaryDisabled", "#45414F");
        Set("SecondaryHover", "#393842");
        Set("SecondaryPressed", "#41404A");
        Set("SecondaryInk", "#C7B5FF");
        Set("ControlOutline", "#817D8B");
        Set("DecorativeBorder", "#403E48");
        Set("Restore", "#29383D");
        Set("RestoreHover", "#30434A");
        Set("RestorePressed", "#354B52");
        Set("RestoreInk", "#B5EAF0");
        Set("Danger", "#D54C5B");
        Set("DangerHover", "#E05D6B");
        Set("DangerPressed", "#B93F4D");
        Set("DangerTint", "#3A292F");
        Set("SuccessInk", "#9BE0B9");
        Set("SuccessTint", "#293A31");
        Set("Focus", "#9C86F3");
        Set("FocusGap", "#25242B");
        Set("ArmingBase", "#393343");
        Set("ArmingFill", "#55AFC4");
        Set("ArmingInk", "#171B20");
        Set("IconTint", "#40384F");
        Set("Sky", "#38BDF8");
        Set("Cyan", "#22D3EE");
        Set("Teal", "#2DD4BF");
        Set("Pink", "#F58AD4");
        Set("Gold", "#FFC94A");
        Set("TileBorder", "#4A4652");
        Set("ToastBorder", "#575261");
        Set("TryZoneBorder", "#A78BEA");
        Set("CardBorder", "#4C4854");
        Set("FilledButtonBorder", "#615B6D");
        Set("TextDisabled", "#85818C");
        Set("DisabledOutline", "#625F69");
        Set("PrimaryDisabledBorder", "#625F69");
        Set("ToggleOffTrack", "#55515D");
        Set("SurfaceEdge", "#47434E");
        Set("RingTrack", "#514D58");
        Set("Dot", "#655F6E");
        // Brand, WindowGradient and Decorative are gradients and Dots is a tiled drawing, so these
        // four keys are not solid brushes in the dark set.
        d["Kids.Brush.Brand"] = Gradient("#54BFEA", "#43B8D4", "#42BBA6");
        d["Kids.Brush.WindowGradient"] = Gradient("#25232D", "#292630", "#2A252D");
        d["Kids.Brush.Decorative"] = Gradient("#393344", "#41313F");
        d["Kids.Brush.Dots"] = Dots();
        return d;
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets WPF share it across elements and threads
    /// without change tracking.
    /// </summary>
    private static SolidColorBrush Solid(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The first colour fills both the 0 and 0.5 stops, so it stays solid over the first half of
    /// the diagonal and only then blends into the last colour; Decorative therefore holds #393344
    /// up to the middle.
    /// </summary>
    private static LinearGradientBrush Gradient(string first, string last) => Gradient(first, first, last);

    /// <summary>
    /// Stops sit at 0, 0.5 and 1 along a top-left to bottom-right diagonal, because StartPoint and
    /// EndPoint are relative to the painted bounds by default.
    /// </summary>
    private static LinearGradientBrush Gradient(string first, string middle, string last)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop((Color)ColorConverter.ConvertFromString(first), 0.0),
                new GradientStop((Color)ColorConverter.ConvertFromString(middle), 0.5),
                new GradientStop((Color)ColorConverter.ConvertFromString(last), 1.0),
            },
        };
        b.Freeze();
        return b;
    }

    private static DrawingBrush Dots()
    {
        var b = new DrawingBrush(new GeometryDrawing(
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A4653")), null,
            new EllipseGeometry(new Point(15.5, 15.5), 1.4, 1.4)))
        {
            // Each 31 by 31 tile holds one dot of radius 1.4 centred at 15.5, so the dots repeat
            // every 31 units at a fixed size whatever the size of the painted area.
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 31, 31),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
        };
        b.Freeze();
        return b;
    }

    private static ResourceDictionary CreateHighContrast()
    {
        var d = new ResourceDictionary();
        // System brushes are read when the dictionary is built, so the dictionary must be rebuilt
        // to pick up a changed high-contrast scheme.
        Brush window = SystemColors.WindowBrush;
        Brush text = SystemColors.WindowTextBrush;
        Brush highlight = SystemColors.HighlightBrush;
        Brush highlightText = SystemColors.HighlightTextBrush;
        Brush disabled = SystemColors.GrayTextBrush;
        // Backgrounds, fills and decorative keys, including the gradient and dot keys, collapse to
        // the plain window colour.
        foreach (string name in new[] {
            "Window", "Inset", "Surface", "Preview", "SecondaryHover", "SecondaryPressed", "PrimaryDisabled",
            "Restore", "RestoreHover", "RestorePressed", "DangerTint", "SuccessTint", "FocusGap",
            "ArmingBase", "ArmingFill", "IconTint", "ToggleOffTrack", "Dot", "WindowGradient",
            "Decorative", "Dots", "DecorativeBorder" })
            d["Kids.Brush." + name] = window;
        // Ink, borders, brand and the coloured accents all become the window text colour, which
        // keeps them legible against the window brush.
        foreach (string name in new[] {
            "Text", "TextSecondary", "SecondaryInk", "ControlOutline", "RestoreInk", "SuccessInk",
            "Focus", "TileBorder", "SurfaceEdge", "ToastBorder", "TryZoneBorder", "Brand",
            "CardBorder", "FilledButtonBorder", "Sky", "Cyan", "Teal", "Pink", "Gold" })
            d["Kids.Brush." + name] = text;
        // Primary and Danger buttons share the highlight brush in every state, and OnPrimary uses
        // highlight text to match.
        foreach (string name in new[] { "Primary", "PrimaryHover", "PrimaryPressed", "Danger", "DangerHover", "DangerPressed" })
            d["Kids.Brush." + name] = highlight;
        d["Kids.Brush.OnPrimary"] = highlightText;
        d["Kids.Brush.Link"] = SystemColors.HotTrackBrush;
        d["Kids.Brush.TextDisabled"] = disabled;
        d["Kids.Brush.DisabledOutline"] = disabled;
        d["Kids.Brush.PrimaryDisabledBorder"] = disabled;
        d["Kids.Brush.ArmingInk"] = disabled;
        d["Kids.Brush.RingTrack"] = disabled;
        // Decoration is hidden only in high contrast; the dark set does not assign this key.
        d["Kids.Visibility.Decor"] = Visibility.Collapsed;
        return d;
    }
}

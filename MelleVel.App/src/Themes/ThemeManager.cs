/*
 * Installs the application's merged resource dictionaries in a fixed order, then swaps the
 * palette, kids override and typography dictionaries in place whenever the Fluent theme, the
 * system high-contrast setting or the text scale changes. The two palette dictionaries are rebuilt
 * together from the current high-contrast and dark flags. Each swap replaces the dictionary at its
 * existing index, so lookup precedence is unchanged and DynamicResource references refresh.
 * ThemeResources supplies the general Brush.* keys in light, dark and high-contrast forms. Dispose
 * must be called to detach from the static events the constructor subscribes to.
 */
using System.Windows;
using System.Windows.Media;
using MelleVel.App.Controls.Kids;
using Wpf.Ui.Appearance;
using Wpf.Ui.Markup;

namespace MelleVel.App.Themes;

/// <summary>Owns the Fluent dictionaries and keeps the palette in sync with system theme and
/// contrast; all UI colours read these dynamic brush keys.</summary>
internal sealed class ThemeManager : IDisposable
{
    /// <summary>
    /// Pack URIs resolve XAML compiled into the MelleVel assembly; these four dictionaries are
    /// loaded once and never replaced.
    /// </summary>
    private static readonly Uri StylesUri =
        new("pack://application:,,,/MelleVel;component/Themes/Styles.xaml", UriKind.Absolute);
    private static readonly Uri KidsTokensUri =
        new("pack://application:,,,/MelleVel;component/Themes/Tokens.xaml", UriKind.Absolute);
    private static readonly Uri KidsIconsUri =
        new("pack://application:,,,/MelleVel;component/Themes/Icons.xaml", UriKind.Absolute);
    private static readonly Uri KidsControlsUri =
        new("pack://application:,,,/MelleVel;component/Themes/Controls.xaml", UriKind.Absolute);

    private readonly Application _app;
    /// <summary>
    /// These three fields hold the exact instances placed in MergedDictionaries; Replace finds them
    /// by reference, so each field must be updated to whatever Replace returns.
    /// </summary>
    private ResourceDictionary _palette;
    private ResourceDictionary _kidsContrast;
    private ResourceDictionary _typography;
    private bool _highContrast;
    /// <summary>
    /// Stays true until the Fluent theme event reports Light.
    /// </summary>
    private bool _dark = true;                  // default is the dark theme

    public ThemeManager(Application app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        // High contrast is sampled once here, and afterwards only when a system parameter changes.
        _highContrast = SystemParameters.HighContrast;
        _palette = ThemeResources.Create(_highContrast, _dark);
        _kidsContrast = KidsThemeResources.Create(_highContrast, _dark);
        _typography = TextScaleSettings.CreateTypography();
        // Order matters: WPF searches the last-added merged dictionary first, so _kidsContrast,
        // added after the kids tokens, overrides their Kids.Brush keys, and the Fluent
        // dictionaries at the end take precedence over everything before them for any keys they
        // share.
        _app.Resources.MergedDictionaries.Add(_palette);
        _app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = StylesUri });
        _app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = KidsTokensUri });
        _app.Resources.MergedDictionaries.Add(_kidsContrast);
        _app.Resources.MergedDictionaries.Add(_typography);
        _app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = KidsIconsUri });
        _app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = KidsControlsUri });
        // The Fluent theme dictionary is added as Dark here; the palette's light or dark choice
        // comes from _dark, not from this entry.
        _app.Resources.MergedDictionaries.Add(new ThemesDictionary { Theme = ApplicationTheme.Dark });
        _app.Resources.MergedDictionaries.Add(new ControlsDictionary());

        // All three events are static, so the handlers keep this instance reachable until Dispose
        // removes them.
        Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnFluentThemeChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        TextScaleSettings.Changed += OnTextScaleChanged;
    }

    public void Dispose()
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        TextScaleSettings.Changed -= OnTextScaleChanged;
        ApplicationThemeManager.Changed -= OnFluentThemeChanged;
    }

    /// <summary>
    /// A fresh typography dictionary takes the old one's slot; it is applied directly, not posted
    /// to the dispatcher.
    /// </summary>
    private void OnTextScaleChanged(object? sender, EventArgs e) =>
        _typography = Replace(_typography, TextScaleSettings.CreateTypography());

    private void OnSystemParameterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var highContrast = SystemParameters.HighContrast;
        // Returns only when high contrast was off and is still off. If it stays on, the palette is
        // rebuilt anyway so changed system high-contrast colours are re-read; for example, both
        // false to true and true to true post a rebuild.
        if (highContrast == _highContrast && !highContrast)
            return;
        _highContrast = highContrast;
        // BeginInvoke queues the rebuild on the application's dispatcher thread and returns
        // without waiting.
        _app.Dispatcher.BeginInvoke(new Action(ReplacePalette));
    }

    private void OnFluentThemeChanged(ApplicationTheme theme, System.Windows.Media.Color accent)
    {
        // Any theme other than Light counts as dark; the accent colour argument is not used.
        _dark = theme != ApplicationTheme.Light;
        _app.Dispatcher.BeginInvoke(new Action(ReplacePalette));
    }

    private void ReplacePalette()
    {
        // Both palettes are rebuilt from the same two flags, so Brush.* and Kids.Brush.* keys
        // never mix modes.
        _palette = Replace(_palette, ThemeResources.Create(_highContrast, _dark));
        _kidsContrast = Replace(_kidsContrast, KidsThemeResources.Create(_highContrast, _dark));
    }

    private ResourceDictionary Replace(ResourceDictionary current, ResourceDictionary next)
    {
        // If current is no longer merged, IndexOf gives -1 and nothing is swapped; current is
        // returned, so the field keeps pointing at the old instance.
        int index = _app.Resources.MergedDictionaries.IndexOf(current);
        if (index < 0) return current;
        // Assigning at the same index keeps the dictionary's position, and with it its precedence
        // among the merged set.
        _app.Resources.MergedDictionaries[index] = next;
        return next;
    }
}

/// <summary>
/// Palette brushes. Components reference only these key names, so a colour change
/// is one edit here. Light, dark and high-contrast sets are provided.
/// </summary>
internal static class ThemeResources
{
    // --- Dynamic keys (also usable directly in XAML and code) ---
    public const string Window = "Brush.Window";
    /// <summary>
    /// Each constant is the resource key for one palette brush; all three palette sets assign every
    /// one of these keys, and each of the five tones gets Background, Border and Icon brushes.
    /// </summary>
    public const string Surface = "Brush.Surface";
    public const string SurfaceSubtle = "Brush.SurfaceSubtle";
    public const string Hover = "Brush.Hover";
    public const string HoverBorder = "Brush.HoverBorder";
    public const string GhostHoverBorder = "Brush.GhostHoverBorder";
    public const string Border = "Brush.Border";
    public const string BorderStrong = "Brush.BorderStrong";
    public const string Text = "Brush.Text";
    public const string TextMuted = "Brush.TextMuted";
    public const string Accent = "Brush.Accent";
    public const string AccentHover = "Brush.AccentHover";
    public const string AccentPressed = "Brush.AccentPressed";
    public const string OnAccent = "Brush.OnAccent";
    public const string AccentSoft = "Brush.AccentSoft";
    public const string AccentLine = "Brush.AccentLine";
    public const string AccentStrong = "Brush.AccentStrong";
    public const string Link = "Brush.Link";
    public const string Focus = "Brush.Focus";
    public const string Danger = "Brush.Danger";
    public const string DangerSoft = "Brush.DangerSoft";
    public const string OnDanger = "Brush.OnDanger";
    public const string Checker = "Brush.Checker";
    public const string TileLight = "Brush.TileLight";
    public const string TileDark = "Brush.TileDark";
    public const string Overlay = "Brush.Overlay";
    public const string HeaderGlow = "Brush.HeaderGlow";

    // Tone ids for brush keys `Brush.Tone.<Tone>.Background|Border|Icon`.
    public static readonly string[] Tones = { "Neutral", "Success", "Info", "Warning", "Error" };

    public static ResourceDictionary Create(bool highContrast, bool dark = false)
    {
        // High contrast takes priority; the dark flag only chooses between the two normal
        // palettes.
        if (!highContrast) return dark ? CreateDark() : CreateLight();
        return CreateHighContrast();
    }

    // Semantic ink is the Tone Icon value.
    private static ResourceDictionary CreateDark()
    {
        // Accent and its hover and pressed states are three-stop diagonal gradients;
        // GhostHoverBorder is fully transparent, and Overlay's eight-digit value carries an alpha
        // channel, so the window colour shows partly through.
        var d = new ResourceDictionary
        {
            [Window] = Solid("#202127"), [Surface] = Solid("#2B2C33"), [SurfaceSubtle] = Solid("#25262C"),
            [Hover] = Solid("#34363E"), [HoverBorder] = Solid("#626774"), [GhostHoverBorder] = Solid("#00000000"),
            [Border] = Solid("#3B3D45"), [BorderStrong] = Solid("#62656F"),
            [Text] = Solid("#F3F3F5"), [TextMuted] = Solid("#C1C3CA"),
            [Accent] = Gradient("#65C8F5", "#48B6EC", "#36B9C6"), [AccentHover] = Gradient("#7AD2FA", "#58C6F2", "#4CCBCF"),
            [AccentPressed] = Gradient("#44AEDD", "#349FD0", "#2B9FA8"), [OnAccent] = Solid("#102B38"),
            [AccentSoft] = Solid("#26363E"), [AccentLine] = Solid("#55C1E8"), [AccentStrong] = Solid("#75D1F2"),
            [Link] = Solid("#73C7F2"), [Focus] = Solid("#80D5FF"), [Danger] = Solid("#F97079"),
            [DangerSoft] = Solid("#3A292D"), [OnDanger] = Solid("#2D1216"),
            [Checker] = CheckerBrush(Parse("#2B2C33"), Parse("#373840")),
            [TileLight] = Solid("#FFFFFF"), [TileDark] = Solid("#1E293B"),
            [Overlay] = Solid("#B8202127"),
            [HeaderGlow] = Gradient("#292B34", "#282D35", "#292F34")
        };
        // Neutral and Info share identical values in the dark set.
        SetTone(d, "Neutral", "#29333A", "#46535D", "#83D0F0");
        SetTone(d, "Success", "#26382F", "#405E4D", "#83D8A8");
        SetTone(d, "Info", "#29333A", "#46535D", "#83D0F0");
        SetTone(d, "Warning", "#3B3427", "#62543A", "#F4C66E");
        SetTone(d, "Error", "#3A292D", "#634047", "#FF8B92");
        return d;
    }

    private static ResourceDictionary CreateLight()
    {
        // Checker here is built from Color.FromRgb values rather than hex, and HeaderGlow uses the
        // fixed Glow gradient instead of Gradient.
        var d = new ResourceDictionary
        {
            [Window] = Solid("#F3F7FA"), [Surface] = Solid("#FFFFFF"), [SurfaceSubtle] = Solid("#F6F9FC"),
            [Hover] = Solid("#EDF3F8"), [HoverBorder] = Solid("#AFC0CF"), [GhostHoverBorder] = Solid("#00000000"),
            [Border] = Solid("#E1E8EF"), [BorderStrong] = Solid("#C9D4DF"),
            [Text] = Solid("#2A2A2A"), [TextMuted] = Solid("#56606C"),
            [Accent] = Gradient("#38BDF8", "#22D3EE", "#2DD4BF"), [AccentHover] = Gradient("#0EA5E9", "#06B6D4", "#14B8A6"),
            [AccentPressed] = Gradient("#0284C7", "#0891B2", "#0D9488"), [OnAccent] = Solid("#062E3A"),
            [AccentSoft] = Solid("#E6FAFD"), [AccentLine] = Solid("#22D3EE"), [AccentStrong] = Solid("#0E7490"),
            [Link] = Solid("#0369A1"), [Focus] = Solid("#0369A1"), [Danger] = Solid("#B42318"),
            [DangerSoft] = Solid("#FEF3F2"), [OnDanger] = Solid("#FFFFFF"),
            [Checker] = CheckerBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(234, 239, 244)),
            [TileLight] = Solid("#FFFFFF"), [TileDark] = Solid("#1E293B"),
            [Overlay] = Solid("#B8F3F7FA"),
            [HeaderGlow] = Glow()
        };
        // In the light set, Neutral and Info differ only in their icon colour.
        SetTone(d, "Neutral", "#F0F9FF", "#CDEBFA", "#0284C7");
        SetTone(d, "Success", "#ECFDF5", "#B7EBD3", "#047857");
        SetTone(d, "Info", "#F0F9FF", "#CDEBFA", "#0369A1");
        SetTone(d, "Warning", "#FFFAEB", "#F8DC9B", "#B45309");
        SetTone(d, "Error", "#FEF3F2", "#F9C9C4", "#B42318");
        return d;
    }

    private static ResourceDictionary CreateHighContrast()
    {
        // Colours resolve to system values so the UI inherits the user's HC theme.
        // Only the preview tiles stay fixed.
        var d = new ResourceDictionary();
        Brush window = SystemColors.WindowBrush;
        Brush text = SystemColors.WindowTextBrush;
        Brush highlight = SystemColors.HighlightBrush;
        Brush highlightText = SystemColors.HighlightTextBrush;

        // Every background collapses to the system window brush, while hover borders use highlight
        // so a hovered control still stands out.
        d[Window] = window; d[Surface] = window; d[SurfaceSubtle] = window; d[Hover] = window;
        d[HoverBorder] = highlight; d[GhostHoverBorder] = highlight;
        d[Border] = text; d[BorderStrong] = text;

        d[Text] = text; d[TextMuted] = text;
        d[Accent] = highlight; d[AccentHover] = highlight; d[AccentPressed] = highlight;
        d[OnAccent] = highlightText;
        d[AccentSoft] = window; d[AccentLine] = highlight; d[AccentStrong] = text;
        d[Link] = SystemColors.HotTrackBrush;
        d[Focus] = text;
        d[Danger] = text; d[DangerSoft] = window; d[OnDanger] = window;
        d[Checker] = window;
        d[TileLight] = Solid("#FFFFFF"); d[TileDark] = Solid("#1E293B");
        d[Overlay] = window;
        d[HeaderGlow] = window;

        // Every tone gets the same window background with text-coloured border and icon, so tones
        // are not told apart by colour in high contrast.
        foreach (string tone in Tones)
        {
            d[$"Brush.Tone.{tone}.Background"] = window;
            d[$"Brush.Tone.{tone}.Border"] = text;
            d[$"Brush.Tone.{tone}.Icon"] = text;
        }
        return d;
    }

    /// <summary>
    /// Writes three keys for the tone, such as Brush.Tone.Warning.Background, .Border and .Icon.
    /// </summary>
    private static void SetTone(ResourceDictionary d, string tone,
        string background, string border, string icon)
    {
        d[$"Brush.Tone.{tone}.Background"] = Solid(background);
        d[$"Brush.Tone.{tone}.Border"] = Solid(border);
        d[$"Brush.Tone.{tone}.Icon"] = Solid(icon);
    }

    private static SolidColorBrush Solid(string hex)
    {
        var b = new SolidColorBrush(Parse(hex));
        b.Freeze();
        return b;
    }

    private static LinearGradientBrush Gradient(string from, string middle, string to)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Parse(from), 0), new GradientStop(Parse(middle), 0.5),
                new GradientStop(Parse(to), 1)
            }
        };
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Places its stops at 0, 0.55 and 1, rather than at the midpoint that Gradient uses.
    /// </summary>
    private static LinearGradientBrush Glow()
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Parse("#E8F7FE"), 0), new GradientStop(Parse("#E9FBFD"), 0.55),
                new GradientStop(Parse("#EAFBF7"), 1)
            }
        };
        b.Freeze();
        return b;
    }

    // Checkerboard = pixel interpretation; one brush drives both views, so a change
    // is a single edit.
    private static DrawingBrush CheckerBrush(Color light, Color dark)
    {
        // A 16 by 16 tile filled light, with dark 8 by 8 squares at its top-left and bottom-right,
        // makes a two-by-two checker that repeats across the area at a fixed size.
        var group = new DrawingGroup();
        var l = new SolidColorBrush(light); var d = new SolidColorBrush(dark);
        group.Children.Add(new GeometryDrawing(l, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        var darkGeom = new GeometryGroup();
        darkGeom.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        darkGeom.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        group.Children.Add(new GeometryDrawing(d, null, darkGeom));
        var b = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None
        };
        b.Freeze();
        return b;
    }

    /// <summary>
    /// ConvertFromString returns object, so any result that is not a Color is reported as a
    /// FormatException naming the string.
    /// </summary>
    private static Color Parse(string hex) =>
        ColorConverter.ConvertFromString(hex) is Color color
            ? color
            : throw new FormatException("Bad colour " + hex);
}

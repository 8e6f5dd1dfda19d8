/*
 * Builds an editable, change-notifying model of one trail preset's numbers, options, palette and
 * outline color, and turns the edits back into a manifest. TrailEditorSchema gives each effect its
 * parameter specs with ranges and defaults. The TrailEditor constructor wraps each spec in a
 * TrailNumber or TrailOption, seeded from the original manifest or from the spec default, and
 * relays their changes as one Changed event. Build merges the edits over the original
 * dictionaries, parses the palette and derives a content-hash id from a canonical string. Original
 * gives the starting manifest for a built-in preset id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelleVel.Core.Api;
using MelleVel.Trails.Presets;

namespace MelleVel.App.Logic;

/// <summary>Live parameter model for one trail effect.</summary>
internal sealed class TrailEditor
{
    /// <summary>
    /// The manifest being edited is only read. Build copies its dictionaries, so keys that have no
    /// control in the schema are carried over unchanged.
    /// </summary>
    private readonly TrailManifest _original;
    public TrailEditor(TrailManifest original, UiLanguage language)
    { _original = original;
      // Values are assigned straight to the backing field, so a stored value outside the spec
      // range is not clamped until the user sets it. An effect the schema does not know gets empty
      // Numbers and Options arrays.
      Numbers = TrailEditorSchema.Numbers(original.Effect).Select(s => new TrailNumber(s, original.Numbers.TryGetValue(s.Key, out var value) ? value : s.Default, language)).ToArray();
      Options = TrailEditorSchema.Options(original.Effect).Select(s => new TrailOption(s, original.Options.TryGetValue(s.Key, out var value) ? value : s.Default, language)).ToArray();
      // The alpha byte is dropped for display; for example, 0x80FF8000 becomes "#FF8000". Build
      // later makes every palette entry opaque again.
      Colors = original.Colors.Select(c => "#" + (c & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture)).ToList();
      // A missing outline falls back to the same literal that Build compares against, so an
      // untouched outline is not written back.
      Outline = original.Options.TryGetValue("outline_color", out var outline) ? outline : "e3000000";
      // Each control raises PropertyChanged only when its value really changes, so Changed fires
      // once per effective edit.
      foreach (var n in Numbers) n.PropertyChanged += (_, __) => Changed?.Invoke(this, EventArgs.Empty);
      foreach (var o in Options) o.PropertyChanged += (_, __) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;
    public TrailNumber[] Numbers { get; }
    public TrailOption[] Options { get; }
    public List<string> Colors { get; }
    public string Outline { get; set; }
    /// <summary>
    /// Only the mix and spring effects expose an outline color, and Build writes outline_color only
    /// for these two.
    /// </summary>
    public bool HasOutline => _original.Effect is "mix" or "spring";

    public TrailManifest Build()
    {
        var numbers = _original.Numbers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // A value is written only if the original had that key or the value differs from the
        // default. For example, if particle_count was absent and is still at its default of 50, it
        // stays absent. Set it to 60 and it is stored. This keeps an unedited preset's content,
        // and so its hash, the same.
        foreach (var n in Numbers) if (numbers.ContainsKey(n.Key) || n.Value != n.Spec.Default) numbers[n.Key] = n.Value;
        var options = _original.Options.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var o in Options) if (options.ContainsKey(o.Key) || o.Value != o.Spec.Default) options[o.Key] = o.Value;
        // The palette length is checked before parsing. An invalid entry then throws a
        // FormatException from ParseColor, and nothing is built.
        if (Colors.Count > TrailLimits.MaxColors) throw new FormatException("A palette supports up to 16 colors.");
        var parsed = Colors.Select(ParseColor).Select(c => c | 0xFF000000U).ToList();
        // The outline is stored as eight lowercase hex digits. An unparsable outline throws here.
        if (HasOutline && (options.ContainsKey("outline_color") || Outline != "e3000000")) options["outline_color"] = ParseColor(Outline).ToString("x8", CultureInfo.InvariantCulture);
        // The canonical string is the effect name, then the numbers and options sorted by key,
        // then the colors in palette order. Sorting makes the text independent of dictionary
        // order. The "R" format gives the numbers a culture-free text form.
        var canonical = new StringBuilder(_original.Effect);
        foreach (var pair in numbers.OrderBy(p => p.Key)) canonical.Append('|').Append(pair.Key).Append('=').Append(pair.Value.ToString("R", CultureInfo.InvariantCulture));
        foreach (var pair in options.OrderBy(p => p.Key)) canonical.Append('|').Append(pair.Key).Append('=').Append(pair.Value);
        foreach (var c in parsed) canonical.Append('|').Append(c.ToString("X8", CultureInfo.InvariantCulture));
        using var sha = SHA256.Create();
        // The id is the first 24 hex characters of the SHA-256 of the UTF-8 canonical string,
        // lowercased and prefixed with "custom-", so identical settings always produce the same
        // id.
        string hash = "custom-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()))).Replace("-", "").Substring(0, 24).ToLowerInvariant();
        // The id, both names, the effect and the flashing flag are copied from the original. Only
        // the parameters, palette and hash change.
        return new TrailManifest(_original.Id, hash, _original.Name, _original.NameEn, _original.Effect, numbers, parsed, options, _original.Flashing, null);
    }

    public static uint ParseColor(string value)
    {
        // A null value is treated as empty, surrounding whitespace is ignored and a leading '#' is
        // optional.
        string hex = (value ?? "").Trim().TrimStart('#');
        if ((hex.Length is not (6 or 8)) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) throw new FormatException("Use #RRGGBB or #AARRGGBB.");
        // Six digits get full alpha: "#FF8000" becomes 0xFFFF8000. Eight digits are taken as
        // given, with alpha in the high byte.
        return hex.Length == 6 ? v | 0xFF000000U : v;
    }

    public static TrailManifest Original(int id)
    {
        // An unknown built-in id throws ArgumentOutOfRangeException. The "uk" and "en" names fill
        // the two name fields, and "builtin" takes the place of the hash.
        var p = BuiltInTrailPresets.Find(id) ?? throw new ArgumentOutOfRangeException(nameof(id));
        return new(id, "builtin", p.NameFor("uk"), p.NameFor("en"), p.Effect, p.Numbers.ToDictionary(k => k.Key, k => k.Value), p.Colors.ToList(), p.Options.ToDictionary(k => k.Key, k => k.Value), p.Flashing, null);
    }
}

internal sealed class TrailNumber : INotifyPropertyChanged
{
    private double _value;
    public TrailNumber(TrailNumberSpec spec, double value, UiLanguage language) { Spec = spec; Label = spec.Label(language); _value = value; }
    public TrailNumberSpec Spec { get; } public string Key => Spec.Key; public string Label { get; } public double Minimum => Spec.Min; public double Maximum => Spec.Max; public double Step => Spec.Step;
    public double Value { get => _value;
        // NaN and infinity are ignored. Other input is clamped to the range, rounded to 4
        // decimals, and rounded to a whole number when Step is 1 or more. With range 10–100 and
        // step 1, 150.6 becomes 100 and 33.7 becomes 34. No event is raised if the result equals
        // the current value.
        set { if (double.IsNaN(value) || double.IsInfinity(value)) return; double v = Math.Round(Math.Max(Minimum, Math.Min(Maximum, value)), 4); if (Step >= 1) v = Math.Round(v); if (_value == v) return; _value = v; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

internal sealed class TrailOption : INotifyPropertyChanged
{
    private string _value;
    /// <summary>
    /// Choices pair each allowed value with the label at the same index. The three pipe lists in
    /// the spec must line up by position.
    /// </summary>
    public TrailOption(TrailOptionSpec spec, string value, UiLanguage language) { Spec = spec; Label = spec.Label(language); _value = value; Choices = spec.Values.Select((v, i) => new TrailOptionChoice(v, spec.OptionLabel(i, language))).ToArray(); }
    public TrailOptionSpec Spec { get; } public string Key => Spec.Key; public string Label { get; } public TrailOptionChoice[] Choices { get; }
    /// <summary>
    /// A value outside the spec's list is ignored without error, using ordinal comparison. The
    /// initial value passed to the constructor is not checked.
    /// </summary>
    public string Value { get => _value; set { if (_value == value || !Spec.Values.Contains(value, StringComparer.Ordinal)) return; _value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
internal sealed class TrailOptionChoice
{
    public TrailOptionChoice(string value, string label) { Value = value; Label = label; }
    public string Value { get; } public string Label { get; }
}
internal sealed class TrailNumberSpec
{
    public TrailNumberSpec(string key, string en, string uk, double min, double max, double step, double fallback) { Key = key; En = en; Uk = uk; Min = min; Max = max; Step = step; Default = fallback; }
    public string Key { get; } public string En { get; } public string Uk { get; } public double Min { get; } public double Max { get; } public double Step { get; } public double Default { get; }
    public string Label(UiLanguage language) => UiTranslationCatalog.Trail(language, "trail.number." + Key, En, Uk);
}
internal sealed class TrailOptionSpec
{
    /// <summary>
    /// The values and both label lists are split on '|'. OptionLabel indexes the label arrays by a
    /// value's position, so all three lists need the same count.
    /// </summary>
    public TrailOptionSpec(string key, string en, string uk, string fallback, string values, string labelsEn, string labelsUk) { Key = key; En = en; Uk = uk; Default = fallback; Values = values.Split('|'); LabelsEn = labelsEn.Split('|'); LabelsUk = labelsUk.Split('|'); }
    public string Key { get; } public string En { get; } public string Uk { get; } public string Default { get; } public string[] Values { get; } public string[] LabelsEn { get; } public string[] LabelsUk { get; }
    public string Label(UiLanguage language) => UiTranslationCatalog.Trail(language, "trail.option." + Key, En, Uk);
    /// <summary>
    /// The translation key includes the choice index, and the English and Ukrainian labels at that
    /// index are passed along with it.
    /// </summary>
    public string OptionLabel(int index, UiLanguage language) => UiTranslationCatalog.Trail(language, "trail.option." + Key + ".label." + index, LabelsEn[index], LabelsUk[index]);
}

internal static class TrailEditorSchema
{
    private static TrailNumberSpec N(string key, string en, string uk, double min, double max, double step, double value) => new(key, en, uk, min, max, step, value);
    public static IEnumerable<TrailNumberSpec> Numbers(string effect)
    {
        // An effect not listed here yields no number specs.
        switch (effect)
        {
            case "hearts": case "sparkles": case "bubbles":
                // Hearts, sparkles and bubbles share the same keys, and the ternaries choose each
                // effect's ranges and defaults. For particle_count the maximum and default are
                // 100/50 for hearts, 100/55 for sparkles and 80/45 for bubbles.
                bool hearts = effect == "hearts", sparkles = effect == "sparkles";
                yield return N("particle_count", "Particle count", "Кількість частинок", 10, hearts || sparkles ? 100 : 80, 1, hearts ? 50 : sparkles ? 55 : 45);
                yield return N("particle_size", "Particle size", "Розмір частинок", hearts ? 4 : sparkles ? 3 : 5, hearts ? 28 : sparkles ? 24 : 45, 1, hearts ? 12 : sparkles ? 10 : 18);
                yield return N("fade_duration", "Lifetime (seconds)", "Тривалість (секунди)", .5, 3, .1, hearts ? 2 : 2.5);
                yield return N("glow_intensity", "Glow", "Світіння", hearts || sparkles ? 2 : 1, hearts ? 25 : sparkles ? 30 : 20, 1, hearts ? 10 : sparkles ? 14 : 8);
                yield return N("hue_speed", "Color cycling speed", "Швидкість зміни кольору", 0, hearts ? 5 : 4, .1, hearts ? 1.5 : sparkles ? .8 : 1);
                yield return N("particle_density", "Density", "Густота", 1, 10, 1, hearts || sparkles ? 6 : 5);
                yield return N("max_speed", "Movement speed", "Швидкість руху", hearts ? .2 : .1, 3, .1, hearts ? 1.2 : sparkles ? .8 : .9);
                // The last parameter differs by effect: sparkles get wave_frequency, while hearts
                // and bubbles get wave_amplitude.
                yield return sparkles ? N("wave_frequency", "Wave frequency", "Частота хвиль", .5, 6, .1, 2.5) : N("wave_amplitude", "Wave amplitude", "Розмах хвиль", 0, hearts ? 50 : 60, 1, hearts ? 20 : 25);
                break;
            case "pixels":
                yield return N("pixel_size", "Pixel size", "Розмір пікселів", 4, 20, 1, 8); yield return N("trail_length", "Trail length", "Довжина сліду", 1, 15, 1, 10); yield return N("fade_speed", "Fade speed", "Швидкість згасання", .01, .1, .005, .03); yield return N("spawn_rate", "Particles per step", "Частинок за крок", 1, 10, 1, 3); yield return N("glow_effect", "Glow", "Світіння", 0, 15, 1, 5); yield return N("corner_radius", "Roundness", "Заокруглення", 0, 10, 1, 0);
                break;
            case "ripples":
                yield return N("max_radius", "Maximum radius", "Максимальний радіус", 50, 300, 5, 150); yield return N("ripple_speed", "Expansion speed", "Швидкість розширення", .5, 5, .1, 1.2); yield return N("line_width", "Line thickness", "Товщина лінії", 1, 10, .5, 2); yield return N("fade_speed", "Fade speed", "Швидкість згасання", .005, .05, .001, .015); yield return N("spawn_interval", "Distance between rings", "Відстань між колами", 1, 50, 1, 10);
                break;
            case "mix": case "spring":
                bool spring = effect == "spring";
                yield return N("particle_size", "Particle size", "Розмір частинок", 5, 70, 1, spring ? 25 : 30); yield return N("trail_offset", "Offset from pointer", "Відступ від курсора", 0, 100, 1, 20); yield return N("outline_blur", "Shadow blur", "Розмиття тіні", 0, 50, 1, spring ? 0 : 10);
                // Spring adds its chain parameters, and mix instead gets lifespan, spacing and
                // travel distance.
                if (spring) { yield return N("n_dots", "Number of links", "Кількість ланок", 1, 20, 1, 7); yield return N("spring_k", "Spring stiffness", "Пружність", 5, 12, .1, 10); yield return N("mass", "Weight", "Маса", .1, 5, .1, 1); yield return N("gravity", "Gravity", "Гравітація", 0, 100, 1, 50); yield return N("seglen", "Link length", "Довжина ланки", 1, 70, 1, 20); yield return N("idle_fade", "Fade after stopping (seconds)", "Згасання після зупинки (секунди)", .5, 10, .1, 1.5); }
                else { yield return N("particle_lifespan", "Lifetime (hundredths of a second)", "Тривалість (соті секунди)", 30, 100, 1, 60); yield return N("particle_spacing", "Spacing", "Відстань між частинками", 30, 300, 5, 50); yield return N("particle_velocity", "Travel distance", "Відстань руху", 1, 300, 1, 100); }
                break;
        }
    }
    public static IEnumerable<TrailOptionSpec> Options(string effect)
    {
        // Mix, spring and pixels share the color-mode option. Pixels default to a single color and
        // the other two to a random palette.
        if (effect is "mix" or "spring" or "pixels") yield return new("type", "Colors", "Кольори", effect == "pixels" ? "color" : "random", "color|rgb|random", "Single color|Rainbow|Random palette", "Один колір|Веселка|Випадковий із палітри");
        if (effect == "pixels") yield return new("pattern_type", "Pattern", "Візерунок", "scattered", "scattered|grid|wave", "Scattered|Grid|Wave", "Розсип|Сітка|Хвиля");
        if (effect == "ripples") yield return new("color_mode", "Colors", "Кольори", "rainbow", "rainbow|palette", "Rainbow|Palette", "Веселка|Палітра");
        if (effect == "mix") { yield return new("direction", "Direction", "Напрямок", "up", "up|down|left|right", "Up|Down|Left|Right", "Вгору|Вниз|Ліворуч|Праворуч"); yield return new("animation_effect", "Movement", "Рух", "simplemove", "simplemove|spiral|pulse|wave|spring|vortex|melt|floatblur|burstscatter|colorswirl|shadowfade|gravitydrop", "Straight|Spiral|Pulse|Wave|Spring|Vortex|Melt|Float|Burst|Color swirl|Fade|Fall", "Прямий|Спіраль|Пульс|Хвиля|Пружина|Вихор|Танення|Плавання|Розліт|Кольоровий вихор|Згасання|Падіння"); }
    }
}

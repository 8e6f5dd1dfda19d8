/*
 * Holds the fixed list of shipped presets and looks them up by numeric id or by an exact,
 * case-sensitive key. Define builds each one from its effect's spec table, so every number starts
 * at its default and every option at its first allowed value, then wraps the collections
 * read-only. ToPreset turns a definition into a TrailPreset carrying the display name for a
 * language code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace MelleVel.Trails.Presets;

/// <summary>
/// The presets that ship with the app, in tile order; the first is the first-run default. Each
/// carries the editor's default numbers and options for its effect.
/// </summary>
public static class BuiltInTrailPresets
{
    /// <summary>
    /// Ids and keys are unique; "sparkle-stars" uses the sparkles effect and differs only in its
    /// colours.
    /// </summary>
    private static readonly TrailPresetDefinition[] Presets =
    {
        Define(1, "sparkles", "sparkles", "Sparkles", "Блискітки", 0xFFFFD700, 0xFFFFFFFF, 0xFFFF8AD8, 0xFF8AE8FF),
        Define(2, "sparkle-stars", "sparkles", "Sparkle Stars", "Чарівний зоряний пил", 0xFFFFE066, 0xFFFFC83D, 0xFFFFF4C2),
        Define(3, "hearts", "hearts", "Hearts", "Сердечка", 0xFFFF4D8D, 0xFFFF7AB6, 0xFFE0245E, 0xFFFFB3D1),
        Define(4, "bubbles", "bubbles", "Bubbles", "Бульбашки", 0xFF7FD8FF, 0xFFA0E9FF, 0xFFB8A9FF, 0xFF8CF0D0),
        Define(5, "pixels", "pixels", "Pixels", "Пікселі", 0xFF5BE37D, 0xFF4FC3F7, 0xFFFFD54F),
        Define(6, "ripples", "ripples", "Ripples", "Кола на воді", 0xFF4FC3F7, 0xFF81D4FA, 0xFFB39DDB),
        Define(7, "mix", "mix", "Mix", "Мікс", 0xFFFF6F91, 0xFFFFC75F, 0xFF845EC2, 0xFF00C9A7),
        Define(8, "spring", "spring", "Spring", "Пружинка", 0xFFFF9671, 0xFFFFC75F, 0xFFF9F871, 0xFF00C9A7),
    };

    public static IEnumerable<TrailPresetDefinition> All => Presets;

    /// <summary>
    /// Returns null when no preset has that id.
    /// </summary>
    public static TrailPresetDefinition? Find(int id) => Presets.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// An ordinal match, so "Hearts" does not find "hearts".
    /// </summary>
    public static TrailPresetDefinition? Find(string key) => Presets.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// The effect must have a number spec or the lookup throws; an effect without options gets an
    /// empty option map. Every built-in is made with Flashing false.
    /// </summary>
    private static TrailPresetDefinition Define(int id, string key, string effect, string nameEn, string nameUk, params uint[] colors) =>
        new(id, key, effect, false,
            TrailSpecs.Numbers[effect].ToDictionary(s => s.Key, s => s.Default, StringComparer.Ordinal),
            TrailSpecs.Options.TryGetValue(effect, out var options) ? options.ToDictionary(s => s.Key, s => s.Values[0], StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal),
            colors, nameEn, nameUk);
}

/// <summary>One built-in preset (immutable).</summary>
public sealed class TrailPresetDefinition
{
    private readonly string _nameEn;
    private readonly string _nameUk;

    internal TrailPresetDefinition(int id, string key, string effect, bool flashing, Dictionary<string, double> numbers, Dictionary<string, string> options, uint[] colors, string nameEn, string nameUk)
    {
        Id = id; Key = key; Effect = effect; Flashing = flashing;
        // The read-only wrappers view the given dictionaries and array without copying them;
        // Define builds fresh ones, so no other code holds a reference to them.
        Numbers = new ReadOnlyDictionary<string, double>(numbers);
        Options = new ReadOnlyDictionary<string, string>(options);
        Colors = Array.AsReadOnly(colors);
        _nameEn = nameEn; _nameUk = nameUk;
    }

    public int Id { get; }
    /// <summary>The slug a link or card can name the preset by, e.g. "sparkle-stars".</summary>
    public string Key { get; }
    public string Effect { get; }
    public bool Flashing { get; }
    public IReadOnlyDictionary<string, double> Numbers { get; }
    public IReadOnlyDictionary<string, string> Options { get; }
    /// <summary>ARGB colours.</summary>
    public IReadOnlyList<uint> Colors { get; }

    /// <summary>The Ukrainian name for "uk", the English name for any other language code.</summary>
    public string NameFor(string languageCode) => string.Equals(languageCode, "uk", StringComparison.OrdinalIgnoreCase) ? _nameUk : _nameEn;

    /// <summary>
    /// Shares the read-only collections rather than copying them; the id becomes an
    /// invariant-culture string, so 5 gives "5".
    /// </summary>
    public TrailPreset ToPreset(string languageCode) => new()
    {
        Id = Id.ToString(CultureInfo.InvariantCulture),
        Effect = Effect,
        Name = NameFor(languageCode),
        Flashing = Flashing,
        Numbers = Numbers,
        Colors = Colors,
        Options = Options,
    };
}

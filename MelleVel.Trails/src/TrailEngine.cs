using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelleVel.Trails;

/// <summary>
/// Optional source of pre-rendered particle sprites. The effects draw their shapes themselves, so
/// an engine without one (null) draws the same trails.
/// </summary>
public interface ISpriteAtlasProvider
{
}

/// <summary>
/// The one catalog both the trail helper and the live preview build effects from.
/// </summary>
public sealed class TrailEngine : ITrailEffectFactory
{
    private static readonly ReadOnlyCollection<string> Effects = Array.AsReadOnly(new[] { "hearts", "sparkles", "bubbles", "pixels", "ripples", "mix", "spring" });

    public TrailEngine() : this(null) { }

    /// <summary>The effects draw their own shapes, so the atlas may be null.</summary>
    public TrailEngine(ISpriteAtlasProvider? atlas)
    {
    }

    public IReadOnlyCollection<string> SupportedEffects => Effects;

    /// <summary>
    /// <paramref name="scale"/> is device pixels per DIP: sizes, distances and speeds are all
    /// multiplied by it. An empty or unknown effect gives <see cref="NotSupportedException"/>.
    /// </summary>
    public ITrailEffect Create(TrailPreset preset, int seed, double scale)
    {
        if (preset is null) throw new ArgumentNullException(nameof(preset));
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) throw new ArgumentOutOfRangeException(nameof(scale));
        if (!Effects.Contains(preset.Effect))
            throw new NotSupportedException("The trail effect '" + preset.Effect + "' is not supported.");
        return new ParticleTrail(preset, seed, scale);
    }
}

/// <summary>
/// Numbers and options each effect reads, with their ranges and defaults (the editor's schema).
/// Values from a preset are clamped to these ranges; keys not listed are ignored.
/// </summary>
internal static class TrailSpecs
{
    public static readonly Dictionary<string, (string Key, double Min, double Max, double Default)[]> Numbers = new(StringComparer.Ordinal)
    {
        ["hearts"] = new[] { ("particle_count", 10.0, 100.0, 50.0), ("particle_size", 4, 28, 12), ("fade_duration", .5, 3, 2), ("glow_intensity", 2, 25, 10), ("hue_speed", 0, 5, 1.5), ("particle_density", 1, 10, 6), ("max_speed", .2, 3, 1.2), ("wave_amplitude", 0, 50, 20) },
        ["sparkles"] = new[] { ("particle_count", 10.0, 100.0, 55.0), ("particle_size", 3, 24, 10), ("fade_duration", .5, 3, 2.5), ("glow_intensity", 2, 30, 14), ("hue_speed", 0, 4, .8), ("particle_density", 1, 10, 6), ("max_speed", .1, 3, .8), ("wave_frequency", .5, 6, 2.5) },
        ["bubbles"] = new[] { ("particle_count", 10.0, 80.0, 45.0), ("particle_size", 5, 45, 18), ("fade_duration", .5, 3, 2.5), ("glow_intensity", 1, 20, 8), ("hue_speed", 0, 4, 1), ("particle_density", 1, 10, 5), ("max_speed", .1, 3, .9), ("wave_amplitude", 0, 60, 25) },
        ["pixels"] = new[] { ("pixel_size", 4.0, 20.0, 8.0), ("trail_length", 1, 15, 10), ("fade_speed", .01, .1, .03), ("spawn_rate", 1, 10, 3), ("glow_effect", 0, 15, 5), ("corner_radius", 0, 10, 0) },
        ["ripples"] = new[] { ("max_radius", 50.0, 300.0, 150.0), ("ripple_speed", .5, 5, 1.2), ("line_width", 1, 10, 2), ("fade_speed", .005, .05, .015), ("spawn_interval", 1, 50, 10) },
        ["mix"] = new[] { ("particle_size", 5.0, 70.0, 30.0), ("trail_offset", 0, 100, 20), ("outline_blur", 0, 50, 10), ("particle_lifespan", 30, 100, 60), ("particle_spacing", 30, 300, 50), ("particle_velocity", 1, 300, 100) },
        ["spring"] = new[] { ("particle_size", 5.0, 70.0, 25.0), ("trail_offset", 0, 100, 20), ("outline_blur", 0, 50, 0), ("n_dots", 1, 20, 7), ("spring_k", 5, 12, 10), ("mass", .1, 5, 1), ("gravity", 0, 100, 50), ("seglen", 1, 70, 20), ("idle_fade", .5, 10, 1.5) },
    };

    public static readonly Dictionary<string, (string Key, string[] Values)[]> Options = new(StringComparer.Ordinal)
    {
        ["pixels"] = new[] { ("type", new[] { "color", "rgb", "random" }), ("pattern_type", new[] { "scattered", "grid", "wave" }) },
        ["ripples"] = new[] { ("color_mode", new[] { "rainbow", "palette" }) },
        ["mix"] = new[] { ("type", new[] { "random", "color", "rgb" }), ("direction", new[] { "up", "down", "left", "right" }), ("animation_effect", new[] { "simplemove", "spiral", "pulse", "wave", "spring", "vortex", "melt", "floatblur", "burstscatter", "colorswirl", "shadowfade", "gravitydrop" }) },
        ["spring"] = new[] { ("type", new[] { "random", "color", "rgb" }) },
    };
}

/*
 * Declares a factory that builds trail effects from a preset, seed and scale.
 */
using System.Collections.Generic;

namespace MelleVel;

public interface ITrailEffectFactory
{
    IReadOnlyCollection<string> SupportedEffects { get; }
    ITrailEffect Create(TrailPreset preset, int seed, double scale);
}

using System;
using System.Collections.Generic;

namespace MelleVel;

/// <summary>
/// Per-trail style source read by effects: identity, effect family, flashing
/// state and generic number, color and option bags.
/// </summary>
public sealed class TrailPreset
{
    public string Id { get; set; } = "";
    /// <summary>Selected effect family; empty means none selected.</summary>
    public string Effect { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Flashing { get; set; }
    /// <summary>
    /// These bags start empty, not null, so readers can look up keys without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, double> Numbers { get; set; } = new Dictionary<string, double>();
    public IReadOnlyList<uint> Colors { get; set; } = Array.Empty<uint>();
    public IReadOnlyDictionary<string, string> Options { get; set; } = new Dictionary<string, string>();
}

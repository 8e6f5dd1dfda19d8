using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelleVel.Core.Api
{
    /// <summary>
    /// One trail preset: from the trail document, a built-in or an edited trail. The collections
    /// are copied, so later changes to the caller's dictionaries do not reach it. Validation is
    /// the parser's job; this type takes what it is given.
    /// </summary>
    public sealed class TrailManifest
    {
        public TrailManifest(long id, string version, string name, string nameEn, string effect,
            IReadOnlyDictionary<string, double> numbers, IReadOnlyList<uint> colors,
            IReadOnlyDictionary<string, string> options, bool flashing, TrailPreviewRef? preview)
        {
            Id = id;
            Version = version ?? "";
            Name = name ?? "";
            NameEn = nameEn ?? "";
            Effect = effect ?? "";
            Numbers = Copy(numbers);
            Colors = colors == null ? Array.Empty<uint>() : new List<uint>(colors).AsReadOnly();
            Options = Copy(options);
            Flashing = flashing;
            Preview = preview;
        }

        public long Id { get; }
        public string Version { get; }
        public string Name { get; }
        public string NameEn { get; }
        public string Effect { get; }
        public IReadOnlyDictionary<string, double> Numbers { get; }
        public IReadOnlyList<uint> Colors { get; }
        public IReadOnlyDictionary<string, string> Options { get; }
        public bool Flashing { get; }

        /// <summary>The preview picture, or null.</summary>
        public TrailPreviewRef? Preview { get; }

        /// <summary>The style the trail effects read.</summary>
        public TrailPreset ToPreset() => new TrailPreset
        {
            Id = Id.ToString(CultureInfo.InvariantCulture),
            Effect = Effect,
            Name = Name,
            Flashing = Flashing,
            Numbers = Numbers,
            Colors = Colors,
            Options = Options,
        };

        private static Dictionary<string, T> Copy<T>(IReadOnlyDictionary<string, T> source)
        {
            var copy = new Dictionary<string, T>(StringComparer.Ordinal);
            if (source != null)
                foreach (KeyValuePair<string, T> pair in source)
                    copy[pair.Key] = pair.Value;
            return copy;
        }
    }

    /// <summary>A trail's policy-checked preview picture and its SHA-256.</summary>
    public sealed class TrailPreviewRef
    {
        public TrailPreviewRef(Uri url, string sha256)
        {
            Url = url ?? throw new ArgumentNullException(nameof(url));
            Sha256 = sha256 ?? throw new ArgumentNullException(nameof(sha256));
        }

        public Uri Url { get; }
        public string Sha256 { get; }
    }

    /// <summary>One row of the trail list from <c>/trails</c>.</summary>
    public sealed class TrailSummary
    {
        internal TrailSummary(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }
    }
}

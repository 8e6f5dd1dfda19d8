namespace MelleVel.Core.Api
{
    /// <summary>
    /// Hard bounds for trail presets and settings: a bounded set of named
    /// numbers/colours/options.
    /// </summary>
    public static class TrailLimits
    {
        /// <summary>Hard cap for one preset JSON document.</summary>
        public const int MaxPresetJsonBytes = 65536;                  // 64 KiB

        /// <summary>Up to 32 named numeric parameters.</summary>
        public const int MaxNumbers = 32;
        /// <summary>Up to 16 ARGB colours.</summary>
        public const int MaxColors = 16;
        /// <summary>Up to 16 named options.</summary>
        public const int MaxOptions = 16;
        /// <summary>Parameter-key grammar: 1-24 chars of [a-z_].</summary>
        public const int MaxKeyLength = 24;
        /// <summary>Effect name grammar: 1-24 lower-case letters.</summary>
        public const int MaxEffectLength = 24;
        /// <summary>Option value grammar: 1-32 chars of [a-z0-9_-].</summary>
        public const int MaxOptionValueLength = 32;
        /// <summary>Every parameter is finite and within ±1,000,000.</summary>
        public const double MaxNumberMagnitude = 1000000.0;
        /// <summary>Bounded collection/list rows.</summary>
        public const int MaxListRows = 5000;
    }
}

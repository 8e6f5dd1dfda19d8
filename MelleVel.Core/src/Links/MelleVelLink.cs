using System;
using System.Globalization;

namespace MelleVel.Core.Links
{
    /// <summary>
    /// A parsed, validated <c>mellevel://</c> link: an apply request, or a search/try link
    /// that funnels into one. <c>mode</c> chooses which roles apply; the default applies both.
    /// </summary>
    public sealed class MelleVelLink : IEquatable<MelleVelLink>
    {
        /// <summary>The URL scheme (lowercase, canonical).</summary>
        public const string Scheme = "mellevel";

        /// <summary>The largest accepted apply pair id; fits ten digits.</summary>
        public const long MaxPairId = 9999999999L;

        /// <summary>The largest accepted id for any other id-bearing verb (e.g. <see cref="TrailId"/>); fits ten digits.</summary>
        public const long MaxId = 9999999999L;

        internal const string OpenVerb = "open";
        internal const string RestoreVerb = "restore";
        internal const string TrailOffVerb = "trail/off";
        internal const string ApplyPairVerb = "apply/pair";
        internal const string ApplyTrailVerb = "apply/trail";

        /// <summary>The reserved future namespace — recognised but never an apply.</summary>
        internal const string ApplyNamespace = "apply";

        internal const string AddPairVerb = "add/pair";
        private const string ApplyPrefix = "apply/";

        private MelleVelLink(MelleVelLinkKind kind, string verb, long id, ApplyMode mode)
        {
            Kind = kind;
            Verb = verb;
            Id = id;
            Mode = mode;
        }

        /// <summary>The normalised kind.</summary>
        public MelleVelLinkKind Kind { get; private set; }

        /// <summary>The normalised path form, e.g. <c>apply/pair</c>.</summary>
        public string Verb { get; private set; }

        /// <summary>The numeric id for id-bearing verbs; otherwise 0.</summary>
        public long Id { get; private set; }

        /// <summary>
        /// The numeric pair id for the pair-bearing verbs (<see cref="MelleVelLinkKind.ApplyPair"/>,
        /// <see cref="MelleVelLinkKind.AddPair"/>); otherwise 0.
        /// </summary>
        public long PairId
        {
            // Only the two pair kinds expose Id as a pair id, so a trail id can never be read as a
            // pair.
            get { return Kind == MelleVelLinkKind.ApplyPair || Kind == MelleVelLinkKind.AddPair ? Id : 0L; }
        }

        /// <summary>The numeric trail id for <see cref="MelleVelLinkKind.ApplyTrail"/>; otherwise 0.</summary>
        public long TrailId
        {
            get { return Kind == MelleVelLinkKind.ApplyTrail ? Id : 0L; }
        }

        /// <summary>The mode — only <see cref="MelleVelLinkKind.ApplyPair"/> binds its Arrow + Hand roles.</summary>
        public ApplyMode Mode { get; private set; }

        /// <summary>True for any apply-shaped verb, including one this build does not recognise.</summary>
        public bool IsApply
        {
            // Any verb starting with "apply/" counts, including unknown ones, so a caller can
            // treat an unsupported apply link as an apply and refuse it.
            get { return Verb.StartsWith(ApplyPrefix, StringComparison.Ordinal); }
        }

        /// <summary>The search/try entry point — opens MelleVel.</summary>
        public static MelleVelLink Open
        {
            get { return OpenInstance; }
        }

        /// <summary>Restores the user's previous values.</summary>
        public static MelleVelLink Restore
        {
            get { return RestoreInstance; }
        }

        /// <summary>Ends the trail for the user.</summary>
        public static MelleVelLink TrailOff
        {
            get { return TrailOffInstance; }
        }

        /// <summary>
        /// Binds the Arrow + Hand roles of a design pair. <paramref name="mode"/> selects which of
        /// those two roles apply: both, Arrow only, or Hand only.
        /// </summary>
        public static MelleVelLink ApplyPair(long pairId, ApplyMode mode = ApplyMode.Both)
        {
            // Ids start at 1 because ToString leaves out an id of 0; a zero id would not
            // round-trip through the link text.
            if (pairId < 1 || pairId > MaxPairId)
            {
                throw new ArgumentOutOfRangeException(nameof(pairId));
            }
            if (mode != ApplyMode.Both && mode != ApplyMode.Arrow && mode != ApplyMode.Hand)
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
            return new MelleVelLink(MelleVelLinkKind.ApplyPair, ApplyPairVerb, pairId, mode);
        }

        /// <summary>
        /// The discovery companion to <see cref="ApplyPair"/>: shows the pair without binding it.
        /// Always <see cref="ApplyMode.Both"/>.
        /// </summary>
        public static MelleVelLink AddPair(long pairId)
        {
            if (pairId < 1 || pairId > MaxPairId)
            {
                throw new ArgumentOutOfRangeException(nameof(pairId));
            }
            return new MelleVelLink(MelleVelLinkKind.AddPair, AddPairVerb, pairId, ApplyMode.Both);
        }

        /// <summary>
        /// Starts a bound trail. Always <see cref="ApplyMode.Both"/>: a trail link carries no mode qualifier.
        /// </summary>
        public static MelleVelLink ApplyTrail(long trailId)
        {
            if (trailId < 1 || trailId > MaxId)
            {
                throw new ArgumentOutOfRangeException(nameof(trailId));
            }
            return new MelleVelLink(MelleVelLinkKind.ApplyTrail, ApplyTrailVerb, trailId, ApplyMode.Both);
        }

        /// <summary>
        /// An unrecognised verb — reserved future namespaces, or a removed feature's leftover link.
        /// Carried for diagnostics only.
        /// </summary>
        internal static MelleVelLink UnknownVerb(string verb, long id)
        {
            // Unlike the factories, this does no range check on id, because it only carries
            // whatever was parsed for diagnostics.
            return new MelleVelLink(MelleVelLinkKind.UnknownVerb, verb, id, ApplyMode.Both);
        }

        /// <summary>
        /// True when an apply of this link binds <paramref name="role"/>: the Arrow role for the arrow
        /// or both modes, the Hand role for the hand or both modes. Any non-apply-pair link is false.
        /// </summary>
        public bool AppliesTo(CursorRole role)
        {
            if (Kind != MelleVelLinkKind.ApplyPair)
            {
                return false;
            }

            if (role == CursorRole.Arrow)
            {
                return Mode == ApplyMode.Both || Mode == ApplyMode.Arrow;
            }
            return role == CursorRole.Hand && (Mode == ApplyMode.Both || Mode == ApplyMode.Hand);
        }

        /// <summary>The exact write-back string, including a non-default mode qualifier.</summary>
        public override string ToString()
        {
            var builder = "mellevel://" + Verb;
            // An id of 0 means none, so links without an id print only the verb.
            if (Id != 0)
            {
                builder += "/" + Id.ToString(CultureInfo.InvariantCulture);
            }
            // Both is the default and prints no qualifier, so only arrow and hand add one.
            if (Mode == ApplyMode.Arrow)
            {
                return builder + "?mode=arrow";
            }
            if (Mode == ApplyMode.Hand)
            {
                return builder + "?mode=hand";
            }
            return builder;
        }

        /// <summary>True when both links are the same normalised action.</summary>
        public bool Equals(MelleVelLink other)
        {
            return other != null && Kind == other.Kind && Id == other.Id && Mode == other.Mode
                   && string.Equals(Verb, other.Verb, StringComparison.Ordinal);
        }

        /// <summary>True when <paramref name="obj"/> is the same normalised action — see <see cref="Equals(MelleVelLink)"/>.</summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as MelleVelLink);
        }

        /// <summary>A hash consistent with <see cref="Equals(MelleVelLink)"/>.</summary>
        public override int GetHashCode()
        {
            // Mode is shifted into the high bits so it does not overlap the low bits where Kind
            // varies.
            return (((int)Kind * 397) ^ Id.GetHashCode() ^ ((int)Mode << 16)) * 397
                   ^ StringComparer.Ordinal.GetHashCode(Verb);
        }

        /// <summary>
        /// The fixed links are shared instances. Equality is by value, so links built elsewhere
        /// still compare equal to them.
        /// </summary>
        private static readonly MelleVelLink OpenInstance =
            new MelleVelLink(MelleVelLinkKind.Open, OpenVerb, 0L, ApplyMode.Both);

        private static readonly MelleVelLink RestoreInstance =
            new MelleVelLink(MelleVelLinkKind.Restore, RestoreVerb, 0L, ApplyMode.Both);

        private static readonly MelleVelLink TrailOffInstance =
            new MelleVelLink(MelleVelLinkKind.TrailOff, TrailOffVerb, 0L, ApplyMode.Both);
    }
}

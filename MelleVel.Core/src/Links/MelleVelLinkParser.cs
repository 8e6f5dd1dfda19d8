using System;
using System.Diagnostics.CodeAnalysis;

namespace MelleVel.Core.Links
{
    /// <summary>
    /// Fail-closed parser for `mellevel://...` links.
    ///
    /// A link arrives as a command-line argument and is untrusted: a web page or another program can hand
    /// the app anything. The app is launched with exactly `--uri` and one link. Anything that does not
    /// match one of the shapes below exactly is rejected here.
    ///
    /// The grammar is deliberately small and boring:
    ///
    /// <code>
    /// mellevel:// action
    ///              | mellevel:// apply / pair / id [ ?mode=both|arrow|hand ]
    ///              | mellevel:// apply / trail / id
    ///              | mellevel:// add   / pair / id
    ///              | mellevel:// verb [ / verb ] [ / verb ] [ / id ]
    /// action   = open | restore | trail/off
    /// id       = 1..10 ASCII digits, no leading zero
    /// verb     = 1..16 lower-case ASCII a-z; at most 3 verb segments in an unknown action
    /// mode     = both | arrow | hand   (any other value is invalid)
    /// </code>
    ///
    /// The scheme is matched case-insensitively; everything else is case-sensitive: verbs and modes are
    /// exactly lower case. No ports, no fragments, no userinfo, no percent-encoding at all, no nested URLs,
    /// no whitespace, no quotes, no backslash and no control characters. Every char above '~' (0x7E),
    /// DEL 0x7F included, is rejected.
    /// </summary>
    public static class MelleVelLinkParser
    {
        /// <summary>
        /// The hard cap on the length of a link. A link is a few dozen bytes at most, so 128 chars is plenty
        /// and small enough that a hostile link still costs nothing to reject. Checked before any other scan.
        /// </summary>
        public const int MaxLength = 128;

        /// <summary>
        /// The only switch the command line accepts.
        /// </summary>
        public const string UriSwitch = "--uri";

        /// <summary>Maximum length of any verb/type segment, excluding ids.</summary>
        public const int MaxVerbLength = 16;

        /// <summary>
        /// Maximum verb segments in an otherwise-unknown action. Known actions still use their exact
        /// closed grammar.
        /// </summary>
        public const int MaxVerbSegments = 3;

        private const string SchemePrefix = "mellevel";

        private const string ModeKey = "mode";

        private const int MaxIdDigits = 10;

        /// <summary>
        /// Parses one link, accepting exactly the grammar in the class documentation and nothing else.
        /// </summary>
        /// <param name="raw">The untrusted link text. May be <c>null</c>.</param>
        /// <param name="link">The parsed link when this returns <c>true</c>; otherwise <c>null</c>.</param>
        /// <param name="error">A non-blank diagnostic when this returns <c>false</c>; empty on success.</param>
        /// <returns>
        /// <c>true</c>, with <paramref name="link"/> set, when the text is exactly one strict action
        /// shape; <c>false</c> for everything else. Never throws.
        /// </returns>
        public static bool TryParse(string raw, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;

            // The checks run cheapest/most general first: a null or over-long string must cost no scan of
            // its contents, and the character rules (CheckCharacters) reject anything outside printable
            // ASCII before any index arithmetic, so the structural checks below only ever see plain ASCII.
            if (raw == null)
            {
                error = "link is missing";
                return false;
            }

            if (raw.Length == 0)
            {
                error = "link is empty";
                return false;
            }

            if (raw.Length > MelleVelLinkParser.MaxLength)
            {
                // The cap is checked before CheckCharacters, so a hostile string of any length
                // costs one comparison and no character scan.
                error = "link is longer than 128 characters";
                return false;
            }

            // After this, every char is printable ASCII other than space and the rejected
            // punctuation, so the index and substring work below can never meet a surrogate or
            // multi-char form.
            if (!CheckCharacters(raw, out error))
            {
                return false;
            }

            // Scheme matching is case-insensitive, so accept any case of it and require the "://" right after.
            int schemeLength = SchemePrefix.Length;
            // Substring(0, schemeLength) would throw on a shorter string; the length test
            // short-circuits first.
            if (raw.Length < schemeLength
                || !string.Equals(raw.Substring(0, schemeLength), SchemePrefix, StringComparison.OrdinalIgnoreCase))
            {
                error = "scheme is not 'mellevel'";
                return false;
            }

            // Both the scheme and "://" must fit before CompareOrdinal reads three chars at index
            // schemeLength.
            if (raw.Length < schemeLength + 3
                || string.CompareOrdinal(raw, schemeLength, "://", 0, 3) != 0)
            {
                error = "scheme must be followed by '://'";
                return false;
            }

            string body = raw.Substring(schemeLength + 3);

            // No authority is introduced, and everything is explicit "/". Another ':' is therefore not a
            // port to ignore: mellevel://open:80 and mellevel://mellevel://open:80 must
            // not be silently rebound to open. Reject it as an invalid state.
            int colon = body.IndexOf(':');
            // The whole body is searched, query included, so "apply/pair/22?mode=a:b" is rejected
            // here too.
            if (colon >= 0)
            {
                error = "':' is not allowed after the scheme (no ports, no nested URLs)";
                return false;
            }
            string path = body;
            string query = null;

            // Only the first '?' separates the query; the query keeps the raw tail and TryParseQuery
            // refuses a second '?' inside it.
            int questionMark = body.IndexOf('?');
            // With "apply/pair/22?mode=hand", path is "apply/pair/22" and query is "mode=hand"; a
            // bare trailing "?" gives an empty query, which every action rejects.
            if (questionMark >= 0)
            {
                path = body.Substring(0, questionMark);
                query = body.Substring(questionMark + 1);
            }

            string[] segments;
            if (!TrySplitPath(path, out segments, out error))
            {
                return false;
            }

            // TrySplitPath guarantees at least one non-empty segment, so indexing [0] is safe.
            string verb = segments[0];
            switch (verb)
            {
                case "open":
                    return TryParseBareVerb(segments, 1, query, MelleVelLink.Open, out link, out error);

                case "restore":
                    return TryParseBareVerb(segments, 1, query, MelleVelLink.Restore, out link, out error);

                case "apply":
                    return TryParseApply(segments, query, out link, out error);

                case "add":
                    return TryParseAdd(segments, query, out link, out error);

                default:
                    // "trail" without "off" as its second segment is not a known action and goes
                    // to the unknown-action rule like any other verb.
                    if (verb == "trail" && segments.Length >= 2 && segments[1] == "off")
                    {
                        return TryParseBareVerb(segments, 2, query, MelleVelLink.TrailOff, out link, out error);
                    }

                    // An unknown action with no id is allowed here, unlike the apply case, which
                    // passes requireId: true.
                    return TryParseUnknownVerb(segments, query, requireId: false, out link, out error);
            }
        }

        /// <summary>
        /// Parses the command line: exactly the <see cref="UriSwitch"/> switch followed by one link.
        /// </summary>
        public static bool TryParseCommandLine(string[] args, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;
            // A null array, a bare link with no switch, or any extra argument fails before the
            // link itself is looked at.
            if (args == null || args.Length != 2)
            {
                error = "expected exactly two arguments: --uri <link>";
                return false;
            }

            // The switch is matched with ordinal case, so "--URI" is rejected.
            if (!string.Equals(args[0], UriSwitch, StringComparison.Ordinal))
            {
                error = "first argument must be --uri";
                return false;
            }

            return TryParse(args[1], out link, out error);
        }

        /// <summary>
        /// Rejects every character that could smuggle structure through the parse: control characters
        /// (CR/LF included) and DEL 0x7F, whitespace, and anything outside printable ASCII. Also rejects
        /// backslash, percent (the grammar has no escapes), '#' fragment, '@' userinfo, and quote
        /// characters.
        /// </summary>
        private static bool CheckCharacters(string raw, out string error)
        {
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];

                // ' ' is not below ' ', so it gets its own check to keep the "no whitespace" rule explicit.
                if ((c < ' ') || (c == '\u007f'))
                {
                    error = "control character in link";
                    return false;
                }

                if (c == ' ')
                {
                    error = "whitespace in link";
                    return false;
                }

                // Everything from 0x80 upward, including every surrogate half, stops here.
                if (c > '~')
                {
                    error = "non-ASCII character in link";
                    return false;
                }

                switch (c)
                {
                    case '\\':
                        error = "backslash in link";
                        return false;

                    case '%':
                        error = "percent-encoding is not allowed";
                        return false;

                    case '#':
                        error = "fragment is not allowed";
                        return false;

                    case '@':
                        error = "userinfo is not allowed";
                        return false;

                    case '"':
                    case '\'':
                    case '`':
                        error = "quote character in link";
                        return false;
                }
            }

            error = "";
            return true;
        }

        /// <summary>
        /// Splits the path on '/', dropping at most a single trailing slash ("open/" is "open"). Any other
        /// empty segment, leading or interior ("apply//pair/22"), is rejected.
        /// </summary>
        private static bool TrySplitPath(string path, out string[] segments, out string error)
        {
            segments = Array.Empty<string>();

            // Only one trailing '/' is dropped: "open//" still leaves an empty segment and is
            // rejected below.
            string trimmed = path.Length > 0 && path[path.Length - 1] == '/'
                ? path.Substring(0, path.Length - 1)
                : path;

            // Both "" and "/" end here, as does a link made only of a query like "?mode=hand".
            if (trimmed.Length == 0)
            {
                error = "action is missing";
                return false;
            }

            string[] split = trimmed.Split('/');
            foreach (string segment in split)
            {
                if (segment.Length == 0)
                {
                    error = "empty path segment";
                    return false;
                }
            }

            segments = split;
            error = "";
            return true;
        }

        /// <summary>
        /// verbSegments is how many path segments make up the known action: 1 for "open" and
        /// "restore", 2 for "trail/off".
        /// </summary>
        private static bool TryParseBareVerb(string[] segments, int verbSegments, string query, MelleVelLink result, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;
            if (segments.Length != verbSegments)
            {
                // "open/x" and "trail/off/1" both fail here; the known actions accept nothing
                // beyond their exact shape.
                error = "extra path segment after '" + result.Verb + "'";
                return false;
            }

            if (query != null)
            {
                error = "'" + result.Verb + "' takes no query";
                return false;
            }

            link = result;
            error = "";
            return true;
        }

        private static bool TryParseApply(string[] segments, string query, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;

            // A bare "mellevel://apply" must not fall through to the unknown-action rule and run as if it
            // were a known but unsupported action: `apply` with nothing valid after it is a malformed link.
            if (segments.Length < 2 || !IsVerb(segments[1]))
            {
                error = "'apply' needs a content type and an id";
                return false;
            }

            string type = segments[1];

            // Unknown content types go to the unknown-action rule, but must still end with an id.
            if (type != "pair"
                && type != "trail")
            {
                // Such links are returned as an unknown verb, not as a pair or trail link, so
                // "apply/theme/5" yields verb "apply/theme" with id 5.
                return TryParseUnknownVerb(segments, query, requireId: true, out link, out error);
            }

            if (segments.Length < 3)
            {
                error = type + " id is missing";
                return false;
            }

            if (segments.Length > 3)
            {
                error = "extra path segment";
                return false;
            }

            // The id is parsed before the query, so a bad id is reported even when the query is
            // also bad.
            if (!TryParseId(segments[2], type, out long id, out error))
            {
                return false;
            }

            // A pair carries an apply mode; a trail rejects any query instead of silently ignoring one.
            if (type == "trail")
            {
                if (query != null)
                {
                    error = "'apply/trail' takes no query";
                    return false;
                }

                link = MelleVelLink.ApplyTrail(id);
                error = "";
                return true;
            }

            // A pair link with no query applies both roles.
            ApplyMode mode = ApplyMode.Both;
            if (query != null && !TryParseQuery(query, out mode, out error))
            {
                return false;
            }

            link = MelleVelLink.ApplyPair(id, mode);
            error = "";
            return true;
        }

        private static bool TryParseAdd(string[] segments, string query, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;

            // add/trail has no shape in the grammar, so anything other than add/pair + id is malformed.
            if (segments.Length < 2 || segments[1] != "pair")
            {
                error = "'add' only supports a pair id";
                return false;
            }

            if (segments.Length < 3)
            {
                error = "pair id is missing";
                return false;
            }

            if (segments.Length > 3)
            {
                error = "extra path segment";
                return false;
            }

            if (query != null)
            {
                error = "'add/pair' takes no query";
                return false;
            }

            // Unlike apply, the query is rejected before the id is parsed, so error priority
            // differs between the two actions.
            if (!TryParseId(segments[2], "pair", out long id, out error))
            {
                return false;
            }

            link = MelleVelLink.AddPair(id);
            error = "";
            return true;
        }

        /// <summary>
        /// Parses an action this grammar version does not know. Each segment before an optional
        /// trailing id must be a verb of the letters a-z; a digit segment may only appear LAST, never
        /// first. The number of verb segments is capped. Fail closed rather than normalize.
        /// </summary>
        private static bool TryParseUnknownVerb(string[] segments, string query, bool requireId, [NotNullWhen(true)] out MelleVelLink link, out string error)
        {
            link = null;

            int verbSegments = 0;
            long id = 0;

            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                // Segments are non-empty after TrySplitPath, so segment[0] is always readable.
                if (segment[0] >= '0' && segment[0] <= '9')
                {
                    // A digit segment must terminate the verb run and must be the last segment: any
                    // segment after an id is extra structure.
                    if (i == 0)
                    {
                        // A bare numeric action must not run.
                        error = "action must start with a verb";
                        return false;
                    }

                    if (i != segments.Length - 1)
                    {
                        error = "extra path segment after the id";
                        return false;
                    }

                    if (!TryParseId(segment, "link", out id, out error))
                    {
                        return false;
                    }

                    // The id check above guarantees this is the last segment, so breaking ends the
                    // scan without skipping anything.
                    break;
                }

                if (!IsVerb(segment))
                {
                    error = "unknown action (verbs are 1-16 lower-case letters a-z)";
                    return false;
                }

                // Only verb segments count toward the cap; a trailing id does not, so "a/b/c/7"
                // passes and "a/b/c/d" fails.
                if (++verbSegments > MelleVelLinkParser.MaxVerbSegments)
                {
                    error = "unknown action has more than " + MelleVelLinkParser.MaxVerbSegments + " verb segments";
                    return false;
                }
            }

            // Only an "apply" link with an unknown content type requires an id.
            if (requireId && id == 0)
            {
                error = "'apply/...' links must end with an id";
                return false;
            }

            if (query != null)
            {
                error = "unknown actions take no query";
                return false;
            }

            // For "sync/now/42" verbSegments is 2, giving verb "sync/now" and id 42; without an
            // id, the whole path is the verb.
            string verb = verbSegments == segments.Length
                ? string.Join("/", segments)
                : string.Join("/", segments, 0, verbSegments);

            link = MelleVelLink.UnknownVerb(verb, id);
            error = "";
            return true;
        }

        /// <summary>A verb segment is 1-16 lower-case ASCII letters and nothing else.</summary>
        private static bool IsVerb(string segment)
        {
            // An empty segment never reaches here from the path split, but IsVerb itself would
            // accept "" since the loop never runs.
            if (segment.Length > MelleVelLinkParser.MaxVerbLength)
            {
                return false;
            }

            foreach (char c in segment)
            {
                if (c < 'a' || c > 'z')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ids are decimal text: 1..10 ASCII digits, no leading zero (so there is exactly one textual
        /// form per value). Everything else (empty, "0", "022", "-1", "1.5", "09", "4i") is a malformed
        /// link. Ten digits always fit in a long, so the accumulation cannot overflow.
        /// </summary>
        private static bool TryParseId(string text, string noun, out long id, out string error)
        {
            id = 0;

            if (text.Length == 0)
            {
                error = noun + " id is missing";
                return false;
            }

            // The length check comes first, so the loop below handles at most 10 digits: at most
            // 9999999999, well under long.MaxValue.
            if (text.Length > MaxIdDigits)
            {
                error = noun + " id has more than 10 digits";
                return false;
            }

            long value = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < '0' || c > '9')
                {
                    error = noun + " id must contain only digits 0-9";
                    return false;
                }

                value = (value * 10) + (c - '0');
            }

            // The leading-zero test runs after the digit scan, so "0x" is reported as a non-digit
            // and "022" as a leading zero.
            if (text[0] == '0')
            {
                error = noun + " id must not start with 0";
                return false;
            }

            id = value;
            error = "";
            return true;
        }

        /// <summary>
        /// Exactly one parameter named 'mode', with a value from the closed set. Returns false for an
        /// empty query (a trailing '?' is malformed structure), for any second '?',
        /// and for anything a future version might add ("&amp;x=1") or retype ("theme=dark"):
        /// a link this version cannot fully understand is rejected, not truncated.
        ///
        /// Fields are split on ASCII '&amp;' only; a literal ';' is an ordinary byte in that field.
        /// </summary>
        private static bool TryParseQuery(string query, out ApplyMode mode, out string error)
        {
            mode = ApplyMode.Both;

            // An empty query comes from a link ending in "?".
            if (query.Length == 0)
            {
                error = "empty query";
                return false;
            }

            // A second '?' is still in the query tail because only the first one split the path.
            if (query.IndexOf('?') >= 0)
            {
                error = "second '?' in link";
                return false;
            }

            bool sawMode = false;

            // Fields are split on ASCII '&' only.
            string[] parameters = query.Split('&');
            // Split keeps empty fields, so "mode=hand&" and "&mode=hand" produce an empty field
            // that fails the key=value check.
            foreach (string parameter in parameters)
            {
                int sign = parameter.IndexOf('=');

                // "=mode", "mode" and "" all have no name=value split and are therefore malformed structure.
                if (sign <= 0)
                {
                    error = "query parameter must look like key=value";
                    return false;
                }

                string key = parameter.Substring(0, sign);
                string value = parameter.Substring(sign + 1);

                // An empty value such as "apply/pair/22?mode=" is malformed.
                if (value.Length == 0)
                {
                    error = "query parameter has an empty value";
                    return false;
                }

                // "?mode=arrow=hand" is not a repeated key: the value must be exactly one of the three
                // known modes.
                if (value.IndexOf('=') >= 0)
                {
                    error = "unexpected '=' in query value";
                    return false;
                }

                // The key is compared before the duplicate check, so "mode=hand&x=1" reports the
                // unknown key, not a duplicate.
                if (!string.Equals(key, ModeKey, StringComparison.Ordinal))
                {
                    // A future or unknown key must not execute with this grammar version.
                    error = "unknown query parameter";
                    return false;
                }

                // A repeated mode is rejected even when both values agree, as in
                // "mode=hand&mode=hand".
                if (sawMode)
                {
                    error = "duplicate query parameter 'mode'";
                    return false;
                }

                sawMode = true;

                if (value == "both")
                {
                    mode = ApplyMode.Both;
                }
                else if (value == "arrow")
                {
                    mode = ApplyMode.Arrow;
                }
                else if (value == "hand")
                {
                    mode = ApplyMode.Hand;
                }
                else
                {
                    error = "mode must be both, arrow or hand";
                    return false;
                }
            }

            error = "";
            return true;
        }
    }
}

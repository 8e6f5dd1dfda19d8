using System;
using System.Text;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Announced text.
    ///
    /// A card and a status line bind their <c>AutomationProperties.Name</c> to the text the
    /// user is reading, so a screen reader announces the message itself rather than the one
    /// control that happens to own it. The text is cleaned before it is either drawn or
    /// handed to an assistive-technology tool.
    /// </summary>
    public static class DisplayText
    {
        /// <summary>
        /// The longest useful announcement. Past this a string only makes speech output longer
        /// without making it more accurate.
        /// </summary>
        public const int DefaultMaxLength = 120;

        /// <param name="maxLength">The longest the result may be, counting the ellipsis.</param>
        public static string Clean(string text, int maxLength = DefaultMaxLength)
        {
            if (string.IsNullOrEmpty(text) || maxLength <= 0)
            {
                return "";
            }

            var sb = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var raw in text)
            {
                if (IsWhitespace(raw))
                {
                    // A space between two words is a space; one at either end is not.
                    pendingSpace = sb.Length > 0;
                    continue;
                }

                if (IsInvisible(raw))
                {
                    continue;
                }

                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }

                sb.Append(raw);
            }

            var result = sb.ToString();
            if (result.Length <= maxLength)
            {
                return result;
            }

            // One place is kept free for the ellipsis; a limit of 1 leaves just the ellipsis.
            var cut = maxLength - 1;

            // Never leave a surrogate half behind: its partner is not there to complete it.
            if (cut > 0 && char.IsHighSurrogate(result[cut - 1]))
            {
                cut--;
            }

            // Cutting inside a run of spaces leaves the word before them short of what anyone
            // meant by it, and then the ellipsis reads as attached to that word.
            return result.Substring(0, cut).TrimEnd() + "…";
        }

        /// <summary>
        /// Like <see cref="Clean"/>, but keeps line breaks: the error detail is several
        /// <c>Name: message</c> lines, and flattening them into one sentence is how a log line
        /// stops identifying its owner. A "line" that is only invisible characters collapses
        /// to empty rather than to a blank line of its own.
        /// </summary>
        public static string CleanMultiline(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || maxLength <= 0)
            {
                return "";
            }

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var sb = new StringBuilder();
            foreach (var raw in lines)
            {
                // Each line is cleaned against the whole limit, and the limit is checked again
                // below once the lines are joined.
                var line = Clean(raw, maxLength);
                if (line.Length == 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(line);

                // Stops adding lines once the limit is reached, so a long log is not joined in
                // full only to be cut.
                if (sb.Length >= maxLength)
                {
                    break;
                }
            }

            var result = sb.ToString();
            if (result.Length <= maxLength)
            {
                return result;
            }

            var cut = maxLength - 1;
            if (cut > 0 && char.IsHighSurrogate(result[cut - 1]))
            {
                cut--;
            }

            return result.Substring(0, cut).TrimEnd() + "…";
        }

        /// <summary>
        /// The whitespace this program expects to be shown: plain spaces, tabs and line breaks,
        /// the no-break space, the ideographic space, and the Unicode spaces from en quad to
        /// hair space.
        /// </summary>
        private static bool IsWhitespace(char c)
        {
            return c == ' ' || c == '\t' || c == '\n' || c == '\r'
                   || c == '\u00A0'
                   || c == '\u3000'
                   || (c >= '\u2000' && c <= '\u200A');
        }

        /// <summary>
        /// Invisible on screen and carrying nothing that should reach an assistive-technology
        /// tool, so removing them changes nothing anyone reads: zero width characters and byte
        /// order marks, the directional formatting controls that let one string impersonate
        /// another, the line and paragraph separators, the soft hyphen, interlinear annotation
        /// characters, and stray controls.
        /// </summary>
        private static bool IsInvisible(char c)
        {
            // Control characters include tab, newline and carriage return, but IsWhitespace runs
            // first, so these become spaces instead of vanishing.
            if (c < ' ' || (c >= '\u007F' && c <= '\u009F'))
            {
                return true;
            }

            if (c >= '\u200B' && c <= '\u200F')
            {
                return true;
            }

            if (c >= '\u202A' && c <= '\u202E')
            {
                return true;
            }

            if (c >= '\u2060' && c <= '\u206F')
            {
                return true;
            }

            if (c == '\uFEFF' || c == '\u00AD')
            {
                return true;
            }

            if (c == '\u2028' || c == '\u2029')
            {
                return true;
            }

            // The interlinear annotation characters.
            return c >= '\uFFF9' && c <= '\uFFFB';
        }
    }
}

namespace MelleVel.App.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The grown-ups information word budget (12 words per page) and the one
    /// paginator every Info screen uses.
    /// </summary>
    /// <remarks>
    /// <see cref="CountWords"/> is the same rule as
    /// <see cref="KidsCopy.CountWords(string[])"/>, so the pages and this
    /// budget answer to one number.
    /// </remarks>
    public static class InfoDisclosure
    {
        /// <summary>The same cap as <see cref="KidsCopy.MaxVisibleWords"/></summary>
        public const int MaxWords = KidsCopy.MaxVisibleWords;

        private const string Terminators = ".!?…";

        /// <summary>
        /// Visible words: a token counts when it has a letter or digit; spaces and
        /// lone punctuation do not count.
        /// </summary>
        public static int CountWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            int words = 0;
            // Non-breaking spaces split words here too, so two words joined by one still count as
            // two.
            string[] tokens = text.Split(
                new[] { ' ', '\t', '\r', '\n', '\u00A0' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                if (HasLetterOrDigit(token))
                {
                    words++;
                }
            }

            return words;
        }

        /// <summary>
        /// Splits a topic after "." "!" "?" or "…" when it is followed by
        /// white space or ends the text. Every returned segment is trimmed and
        /// non-empty and in the order the text gave them.
        /// </summary>
        public static IReadOnlyList<string> Sentences(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            var sentence = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                sentence.Append(c);
                if (Terminators.IndexOf(c) < 0)
                {
                    continue;
                }

                // A terminator followed by a non-space, as in "3.5" or "a.b", does not end the
                // sentence.
                if (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
                {
                    continue;
                }

                Add(result, sentence);
            }

            // Flushes text after the last terminator, so "Hi. Bye" gives two sentences.
            Add(result, sentence);
            return result;
        }

        /// <summary>
        /// The paginator: the sentences of a topic are grouped greedily, in
        /// order, while a page stays within the word budget. Topics never share
        /// a page, and a sentence that alone is over the budget gets a page of
        /// its own, whole.
        /// </summary>
        public static IReadOnlyList<string> Paginate(
            IEnumerable<string> topics,
            int maxWords = MaxWords)
        {
            if (topics == null)
            {
                throw new ArgumentNullException("topics");
            }

            // A budget below 1 is raised to 1, which puts each sentence on its own page.
            int limit = maxWords < 1 ? 1 : maxWords;
            var pages = new List<string>();
            foreach (string topic in topics)
            {
                if (topic == null)
                {
                    continue;
                }

                string page = null;
                int pageWords = 0;
                foreach (string sentence in Sentences(topic))
                {
                    int words = CountWords(sentence);
                    // With a 12-word budget, sentences of 5, 6 and 4 words give one page of 11 and
                    // one of 4.
                    if (page != null && pageWords + words <= limit)
                    {
                        page = page + " " + sentence;
                        pageWords += words;
                    }
                    else
                    {
                        if (page != null)
                        {
                            pages.Add(page);
                        }

                        // A sentence over the budget still starts a fresh page and is never cut.
                        page = sentence;
                        pageWords = words;
                    }
                }

                if (page != null)
                {
                    pages.Add(page);
                }
            }

            return pages;
        }

        private static void Add(List<string> list, StringBuilder current)
        {
            string trimmed = current.ToString().Trim();
            // Clears the builder so the next sentence starts empty even when this one was blank.
            current.Length = 0;
            if (trimmed.Length > 0)
            {
                list.Add(trimmed);
            }
        }

        private static bool HasLetterOrDigit(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if (char.IsLetterOrDigit(c) ||
                    CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.OtherNumber)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

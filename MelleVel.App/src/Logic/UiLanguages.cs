/*
 * Maps a fixed set of UI languages to short language codes and native display names, and turns
 * stored settings or OS culture names back into a language. Parsing cuts a culture name down to
 * its first subtag and compares it case-insensitively against the code table, then tries a few
 * aliases. Resolution tries the persisted setting first, then the culture name, then falls back to
 * English. The in-app choice has three outcomes (English, Ukrainian, anything else). It is stored
 * as "uk", "en" or null and read back with ChoiceFromSetting, so those two methods must stay in
 * step.
 */
using System;
using System.Collections.Generic;

namespace MelleVel.App.Logic
{
    public static class UiLanguages
    {
        /// <summary>
        /// The order here is the order All exposes and the order TryParse scans. Because every code
        /// in Codes is distinct, the first match is also the only match. A language added here but
        /// not to Codes gets "en" from Code. English comes first, so TryParse("en") still returns
        /// English, and the new language cannot be parsed at all.
        /// </summary>
        private static readonly UiLanguage[] Languages =
        {
            UiLanguage.English, UiLanguage.Amharic, UiLanguage.Arabic, UiLanguage.Bulgarian,
            UiLanguage.Bengali, UiLanguage.Catalan, UiLanguage.Czech, UiLanguage.Danish,
            UiLanguage.German, UiLanguage.Greek, UiLanguage.Spanish, UiLanguage.Estonian,
            UiLanguage.Persian, UiLanguage.Finnish, UiLanguage.Filipino, UiLanguage.French,
            UiLanguage.Gujarati, UiLanguage.Hebrew, UiLanguage.Hindi, UiLanguage.Croatian,
            UiLanguage.Hungarian, UiLanguage.Indonesian, UiLanguage.Italian, UiLanguage.Japanese,
            UiLanguage.Kannada, UiLanguage.Korean, UiLanguage.Lithuanian, UiLanguage.Latvian,
            UiLanguage.Malayalam, UiLanguage.Marathi, UiLanguage.Malay, UiLanguage.Dutch,
            UiLanguage.Norwegian, UiLanguage.Polish, UiLanguage.Portuguese, UiLanguage.Romanian,
            UiLanguage.Russian, UiLanguage.Slovak, UiLanguage.Slovenian, UiLanguage.Serbian,
            UiLanguage.Swedish, UiLanguage.Swahili, UiLanguage.Tamil, UiLanguage.Telugu,
            UiLanguage.Thai, UiLanguage.Turkish, UiLanguage.Ukrainian, UiLanguage.Vietnamese,
            UiLanguage.Chinese
        };

        /// <summary>
        /// Codes are two letters except Filipino's "fil", which is why a "tl" alias is handled
        /// separately in TryParse.
        /// </summary>
        private static readonly Dictionary<UiLanguage, string> Codes = new Dictionary<UiLanguage, string>
        {
            { UiLanguage.English, "en" }, { UiLanguage.Amharic, "am" }, { UiLanguage.Arabic, "ar" },
            { UiLanguage.Bulgarian, "bg" }, { UiLanguage.Bengali, "bn" }, { UiLanguage.Catalan, "ca" },
            { UiLanguage.Czech, "cs" }, { UiLanguage.Danish, "da" }, { UiLanguage.German, "de" },
            { UiLanguage.Greek, "el" }, { UiLanguage.Spanish, "es" }, { UiLanguage.Estonian, "et" },
            { UiLanguage.Persian, "fa" }, { UiLanguage.Finnish, "fi" }, { UiLanguage.Filipino, "fil" },
            { UiLanguage.French, "fr" }, { UiLanguage.Gujarati, "gu" }, { UiLanguage.Hebrew, "he" },
            { UiLanguage.Hindi, "hi" }, { UiLanguage.Croatian, "hr" }, { UiLanguage.Hungarian, "hu" },
            { UiLanguage.Indonesian, "id" }, { UiLanguage.Italian, "it" }, { UiLanguage.Japanese, "ja" },
            { UiLanguage.Kannada, "kn" }, { UiLanguage.Korean, "ko" }, { UiLanguage.Lithuanian, "lt" },
            { UiLanguage.Latvian, "lv" }, { UiLanguage.Malayalam, "ml" }, { UiLanguage.Marathi, "mr" },
            { UiLanguage.Malay, "ms" }, { UiLanguage.Dutch, "nl" }, { UiLanguage.Norwegian, "no" },
            { UiLanguage.Polish, "pl" }, { UiLanguage.Portuguese, "pt" }, { UiLanguage.Romanian, "ro" },
            { UiLanguage.Russian, "ru" }, { UiLanguage.Slovak, "sk" }, { UiLanguage.Slovenian, "sl" },
            { UiLanguage.Serbian, "sr" }, { UiLanguage.Swedish, "sv" }, { UiLanguage.Swahili, "sw" },
            { UiLanguage.Tamil, "ta" }, { UiLanguage.Telugu, "te" }, { UiLanguage.Thai, "th" },
            { UiLanguage.Turkish, "tr" }, { UiLanguage.Ukrainian, "uk" }, { UiLanguage.Vietnamese, "vi" },
            { UiLanguage.Chinese, "zh" }
        };

        // Endonyms are inherently not translated — they're each language's own name for itself.
        private static readonly Dictionary<UiLanguage, string> NativeNames = new Dictionary<UiLanguage, string>
        {
            { UiLanguage.English, "English" }, { UiLanguage.Amharic, "አማርኛ" }, { UiLanguage.Arabic, "العربية" },
            { UiLanguage.Bulgarian, "Български" }, { UiLanguage.Bengali, "বাংলা" }, { UiLanguage.Catalan, "Català" },
            { UiLanguage.Czech, "Čeština" }, { UiLanguage.Danish, "Dansk" }, { UiLanguage.German, "Deutsch" },
            { UiLanguage.Greek, "Ελληνικά" }, { UiLanguage.Spanish, "Español" }, { UiLanguage.Estonian, "Eesti" },
            { UiLanguage.Persian, "فارسی" }, { UiLanguage.Finnish, "Suomi" }, { UiLanguage.Filipino, "Filipino" },
            { UiLanguage.French, "Français" }, { UiLanguage.Gujarati, "ગુજરાતી" }, { UiLanguage.Hebrew, "עברית" },
            { UiLanguage.Hindi, "हिन्दी" }, { UiLanguage.Croatian, "Hrvatski" }, { UiLanguage.Hungarian, "Magyar" },
            { UiLanguage.Indonesian, "Bahasa Indonesia" }, { UiLanguage.Italian, "Italiano" }, { UiLanguage.Japanese, "日本語" },
            { UiLanguage.Kannada, "ಕನ್ನಡ" }, { UiLanguage.Korean, "한국어" }, { UiLanguage.Lithuanian, "Lietuvių" },
            { UiLanguage.Latvian, "Latviešu" }, { UiLanguage.Malayalam, "മലയാളം" }, { UiLanguage.Marathi, "मराठी" },
            { UiLanguage.Malay, "Bahasa Melayu" }, { UiLanguage.Dutch, "Nederlands" }, { UiLanguage.Norwegian, "Norsk" },
            { UiLanguage.Polish, "Polski" }, { UiLanguage.Portuguese, "Português" }, { UiLanguage.Romanian, "Română" },
            { UiLanguage.Russian, "Русский" }, { UiLanguage.Slovak, "Slovenčina" }, { UiLanguage.Slovenian, "Slovenščina" },
            { UiLanguage.Serbian, "Српски" }, { UiLanguage.Swedish, "Svenska" }, { UiLanguage.Swahili, "Kiswahili" },
            { UiLanguage.Tamil, "தமிழ்" }, { UiLanguage.Telugu, "తెలుగు" }, { UiLanguage.Thai, "ไทย" },
            { UiLanguage.Turkish, "Türkçe" }, { UiLanguage.Ukrainian, "Українська" }, { UiLanguage.Vietnamese, "Tiếng Việt" },
            { UiLanguage.Chinese, "中文" }
        };

        /// <summary>
        /// Exposes the same array in the same order, so lists built from it follow Languages.
        /// </summary>
        public static IReadOnlyList<UiLanguage> All => Languages;

        /// <summary>
        /// Any language without an entry falls back to "en", so callers always get a usable code.
        /// </summary>
        public static string Code(UiLanguage language) => Codes.TryGetValue(language, out string code) ? code ?? "en" : "en";

        /// <summary>
        /// Same fallback as Code, but to the English display name.
        /// </summary>
        public static string NativeName(UiLanguage language) => NativeNames.TryGetValue(language, out string name) ? name ?? "English" : "English";

        /// <summary>
        /// Reduces the input to its primary subtag before matching. For example, "pt-BR" becomes
        /// "pt" and matches Portuguese, and "nb_NO" becomes "nb" and reaches the Norwegian alias.
        /// Null or blank input becomes "", which matches no code, so the method returns false.
        /// </summary>
        public static bool TryParse(string code, out UiLanguage language)
        {
            string primary = PrimaryTag(code);

            foreach (UiLanguage candidate in Languages)
            {
                // The code from Code is compared ignoring case, so "DE" and "de" both resolve to
                // German.
                if (string.Equals(Code(candidate), primary, StringComparison.OrdinalIgnoreCase))
                {
                    language = candidate;
                    return true;
                }
            }

            // Accept a few well-known aliases for codes we ship under a different canonical tag.
            if (string.Equals(primary, "tl", StringComparison.OrdinalIgnoreCase))
            {
                language = UiLanguage.Filipino;
                return true;
            }

            // Both Norwegian written standards map onto the single "no" entry.
            if (string.Equals(primary, "nb", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(primary, "nn", StringComparison.OrdinalIgnoreCase))
            {
                language = UiLanguage.Norwegian;
                return true;
            }

            // The out value is English on failure, so a caller that ignores the return value still
            // gets a loadable language.
            language = UiLanguage.English;
            return false;
        }

        /// <summary>Resolves the language the UI should load, given the user's in-app choice
        /// and the OS culture as a fallback input.</summary>
        public static UiLanguage Resolve(LanguageChoice choice, string uiCultureName)
        {
            // Only the two explicit choices bypass parsing. Any other value, such as System,
            // passes a null setting, so only the OS culture decides. For example, "de-AT" gives
            // German and an unknown culture gives English.
            return choice switch
            {
                LanguageChoice.English => UiLanguage.English,
                LanguageChoice.Ukrainian => UiLanguage.Ukrainian,
                _ => ResolveSetting(null, uiCultureName)
            };
        }

        /// <summary>Resolves the language the UI should show for a persisted setting.
        /// A recognised UI language code is used directly.</summary>
        public static UiLanguage ResolveSetting(string setting, string uiCultureName)
        {
            // A blank setting skips parsing entirely, and an unrecognised one falls through to the
            // culture. For example, setting "zz" with culture "fr-CA" gives French.
            if (!string.IsNullOrWhiteSpace(setting) && TryParse(setting, out UiLanguage uiLanguage))
            {
                return uiLanguage;
            }

            // Reuses uiLanguage as the out target. If both inputs fail, the result is English.
            return TryParse(uiCultureName, out uiLanguage) ? uiLanguage : UiLanguage.English;
        }

        public static LanguageChoice ChoiceFromSetting(string setting)
        {
            // Comparing only the primary tag means "en-US" still counts as English.
            string primary = PrimaryTag(setting);
            if (string.Equals(primary, "uk", StringComparison.OrdinalIgnoreCase)) return LanguageChoice.Ukrainian;
            if (string.Equals(primary, "en", StringComparison.OrdinalIgnoreCase)) return LanguageChoice.English;
            // Every other value, including null, blank, or a code TryParse accepts such as "fr",
            // is read as System.
            return LanguageChoice.System;
        }

        public static string SettingFromChoice(LanguageChoice choice)
        {
            // System is stored as null. ChoiceFromSetting turns null into "" and returns System,
            // so the pair round-trips.
            return choice switch
            {
                LanguageChoice.Ukrainian => "uk",
                LanguageChoice.English => "en",
                _ => null
            };
        }

        /// <summary>
        /// Returns the same code the UI uses, including the "en" fallback from Code.
        /// </summary>
        public static string ApiLanguage(UiLanguage language) => Code(language);

        /// <summary>
        /// Returns "" for null or whitespace so callers can compare without null checks. No entry
        /// in Codes is empty, so "" never matches.
        /// </summary>
        private static string PrimaryTag(string cultureName)
        {
            if (string.IsNullOrWhiteSpace(cultureName))
            {
                return "";
            }

            // Trimming first means " en-GB " still yields "en".
            string trimmed = cultureName.Trim();
            // Splits on either hyphen or underscore to accept both culture-name styles. For
            // example, "zh_Hant_TW" keeps only "zh", and a name with no separator is returned
            // whole.
            int hyphen = trimmed.IndexOfAny(new[] { '-', '_' });
            return hyphen >= 0 ? trimmed.Substring(0, hyphen) : trimmed;
        }
    }
}

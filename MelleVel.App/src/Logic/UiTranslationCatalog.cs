/*
 * Serves UI text for languages other than English and Ukrainian from a JSON resource embedded in
 * the assembly, read once into a table keyed by language code when the class is first used. Each
 * lookup builds a key with a prefix for the kind of text and falls back to the English text the
 * caller passed. For Text, Trail and Preset, English and Ukrainian are answered from the caller's
 * own arguments without consulting the table. CreateStrings fills a whole UiStrings object by
 * reflection from an English one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MelleVel.App.Logic
{
    internal static class UiTranslationCatalog
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Locales = Load();

        private static ConcurrentDictionary<string, Dictionary<string, string>> Load()
        {
            Assembly assembly = typeof(UiTranslationCatalog).Assembly;

            // The stream is disposed once the JSON has been read.
            using (Stream stream = assembly.GetManifestResourceStream("MelleVel.App.Localization.desktop-translations.json"))
            {
                // Without the resource the table is empty, so every lookup returns its fallback.
                if (stream == null)
                {
                    return new ConcurrentDictionary<string, Dictionary<string, string>>();
                }

                // A document holding only a JSON null deserializes to null and is treated as
                // empty.
                Dictionary<string, Dictionary<string, string>> data =
                    JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ??
                    new Dictionary<string, Dictionary<string, string>>();

                // The inner dictionaries are only read after this point.
                return new ConcurrentDictionary<string, Dictionary<string, string>>(data);
            }
        }

        public static string Property(UiLanguage language, string name, string fallback)
        {
            return Get(language, "prop." + name, fallback);
        }

        public static string Text(UiLanguage language, string english, string ukrainian)
        {
            if (language == UiLanguage.English)
            {
                return english;
            }

            if (language == UiLanguage.Ukrainian)
            {
                return ukrainian;
            }

            // The English sentence itself is the key, so changing its wording in code breaks the
            // lookup until the JSON key matches.
            return Get(language, "text." + english, english);
        }

        public static string Trail(UiLanguage language, string key, string fallback, string ukrainian)
        {
            // Unlike the other lookups, the key is used as passed, with no prefix added.
            return language == UiLanguage.English ? fallback : language == UiLanguage.Ukrainian ? ukrainian : Get(language, key, fallback);
        }

        public static string Preset(UiLanguage language, string id, string fallback, string ukrainian)
        {
            return language == UiLanguage.English ? fallback : language == UiLanguage.Ukrainian ? ukrainian : Get(language, "preset." + id, fallback);
        }

        public static UiStrings CreateStrings(UiLanguage language, UiStrings english)
        {
            UiStrings destination = new UiStrings(language);

            foreach (PropertyInfo property in typeof(UiStrings).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Non-string and read-only properties are skipped; passing true lets private
                // setters count.
                if (property.PropertyType != typeof(string) || property.GetSetMethod(true) == null)
                {
                    continue;
                }

                // A null English value becomes empty, and that empty string is the fallback.
                string value = (string)(property.GetValue(english) ?? string.Empty);

                property.SetValue(destination, Property(language, property.Name, value));
            }

            return destination;
        }

        private static string Get(UiLanguage language, string key, string fallback)
        {
            Dictionary<string, string> entries;
            string value;

            // A missing language, a missing key, or a blank entry all give the fallback; for
            // example an entry of "  " for "prop.UpdateDownload" returns the English value.
            return Locales.TryGetValue(UiLanguages.Code(language), out entries) && entries.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }
    }
}

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// The languages and the culture of each, in memory, keyed by the two-letter language name in
    /// lower case. Records given again replace the ones with the same key or IdentityName.
    /// </summary>
    public static class LanguagesTranslationsStore
    {
        public static ConcurrentDictionary<string, ITranslationLanguage> Languages { get; } = new ConcurrentDictionary<string, ITranslationLanguage>();
        public static ConcurrentDictionary<string, Culture> LanguageTranslations { get; } = new ConcurrentDictionary<string, Culture>();

        public static void SetLanguages(List<ITranslationLanguage> languages)
        {
            foreach (var language in languages)
            {
                Languages[language.TwoLetterISOLanguageName.ToLower()] = language;
            }
        }

        public static void SetLanguageTranslations(List<Culture> cultures)
        {
            foreach (var culture in cultures)
            {
                SetLanguageTranslations(culture);
            }
        }

        public static void SetLanguageTranslations(Culture culture)
        {
            LanguageTranslations[culture.Name.ToLower()] = culture;
        }

        /// <summary>
        /// Adds the texts to the culture of the language, made on first use. The culture gets the
        /// language's plural rules, and its list of resources is swapped whole, so readers never
        /// see it half changed.
        /// </summary>
        public static void SetLanguageTranslations(ITranslationLanguage language, List<ITranslatedText> texts)
        {
            string key = language.TwoLetterISOLanguageName.ToLower();
            var culture = LanguageTranslations.GetOrAdd(key, _ => new Culture { Id = language.Id, Name = key });
            culture.Numbers_Text_0 = language.Numbers_Text_0;
            culture.Numbers_Text_1 = language.Numbers_Text_1;
            culture.Numbers_Text_2 = language.Numbers_Text_2;

            var resources = new Dictionary<string, Resource>();
            foreach (var resource in culture.Resources)
            {
                resources[resource.IdentityName] = resource;
            }
            foreach (var text in texts)
            {
                resources[text.IdentityName] = new Resource { IdentityName = text.IdentityName, Text_0 = text.Text_0, Text_1 = text.Text_1, Text_2 = text.Text_2 };
            }
            culture.Resources = resources.Values.ToList();
        }
    }
}

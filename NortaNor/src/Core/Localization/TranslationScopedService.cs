/*
 * Holds the translation culture for one service instance and resolves keys against its resources.
 * The constructor picks the culture that matches the program's current language from
 * LanguagesTranslationsStore. If the store lacks it, an empty culture is used, and lookups return
 * keys unchanged. The static SetCulture switches a given service and the program culture together,
 * falling back to the first stored language when the requested one is missing.
 */
using ApplicationCommon.Interfaces;
using ApplicationCommon.Localization;
using NLog;
using System.Globalization;

namespace NortaNor.Core.Localization
{
    public class TranslationScopedService : ITranslationScopedService, IScopedServiceDecorator
    {
        private readonly ILogger _logger;

        private Culture _culture;

        public TranslationScopedService(ILogger logger)
        {
            _logger = logger;
            Culture = new Culture();

            loadCulture();
        }

        public Culture Culture
        {
            get { return _culture; }
            set { _culture = value; }
        }


        /// <summary>
        /// Returns true only when the requested language is in the store. If "de-DE" is asked and
        /// only "pl" is stored, the service and program switch to "pl", a notice is shown, and
        /// false is returned even though the culture changed. With no running Application or an
        /// empty store, it returns false and leaves the culture as it was.
        /// </summary>
        public static bool SetCulture(CultureInfo cultureInfo, ITranslationScopedService translationScopedService, ILogger logger)
        {
            try
            {
                string shortCultureName = cultureInfo.TwoLetterISOLanguageName.ToLower();
                if (LanguagesTranslationsStore.LanguageTranslations.ContainsKey(shortCultureName ))
                {
                    translationScopedService.Culture = LanguagesTranslationsStore.LanguageTranslations[shortCultureName];

                    MauiProgram.ChangeProgramCulture(cultureInfo);
                }
                else
                {
                    if (Microsoft.Maui.Controls.Application.Current == null)
                        return false;

                    // FirstOrDefault on an empty dictionary yields a default pair with a null key,
                    // which the check below catches.
                    string?  languageCode = LanguagesTranslationsStore.LanguageTranslations.FirstOrDefault().Key;
                    if (string.IsNullOrEmpty(languageCode))
                    {
                        MainPage.Messages.LanguageNotStored(Microsoft.Maui.Controls.Application.Current.MainPage);
                        return false;
                    }

                    translationScopedService.Culture = LanguagesTranslationsStore.LanguageTranslations[ languageCode];

                    MainPage.Messages.LanguageNotStored(Microsoft.Maui.Controls.Application.Current.MainPage);
                    MauiProgram.ChangeProgramCulture(CultureInfo.GetCultureInfo(languageCode));

                    return false;

                    }
                }
            catch (Exception e)
            {
                logger.Error(e);
                return false;
            }
            return true;
        }

        private void loadCulture()
        {
            var thisCulture = MauiProgram.GetProgramCulture();

            // Matched on the two-letter lowercase name (e.g. "pl" for "pl-PL"), the key the store
            // and SetCulture use.
            string shortCultureName = thisCulture.TwoLetterISOLanguageName.ToLower();
            if (LanguagesTranslationsStore.LanguageTranslations.ContainsKey(shortCultureName) )
            {
                Culture = LanguagesTranslationsStore.LanguageTranslations[shortCultureName];
            }
            else
            {
                Culture = new Culture()
                {
                    Id = 1,
                    Name = thisCulture.Name,
                    Resources = new List<Resource>(),
                };
            }
        }

        public string GetString(string name, int? count)
        {
            // A null name, or a name containing a space, skips the lookup and comes back as given.
            if (name != null && !name.Contains(' '))
            {
                // The match ignores case, so "Save" finds a resource named "save", and the first
                // match wins.
                Resource? resource = Culture.Resources.FirstOrDefault(t => t.IdentityName.ToLower() == name.ToLower());
                if (resource != null)
                {
                    // A count selects the variant through GetCorrectString with the culture's
                    // three number texts. Without a count, Text_0 is used.
                    return count == null ? resource.Text_0 : resource.GetCorrectString(Culture.Numbers_Text_0, Culture.Numbers_Text_1, Culture.Numbers_Text_2, (int)count);
                }
            }
            return name;
        }

        public string GetString(string name)
        {
            return GetString(name, null);
        }
    }



}

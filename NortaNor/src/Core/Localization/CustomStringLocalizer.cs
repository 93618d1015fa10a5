/*
 * Resolves localized strings by asking the injected translation service for the text behind a key,
 * then wrapping the key and the text in a LocalizedString. String keys go straight to the service.
 * Translations enum values are first turned into their member name, so both indexer families use
 * the same lookup. Overloads that take arguments run the fetched text through string.Format, and
 * the GetString helpers return the Value of the matching enum indexer.
 */
using ApplicationCommon.Interfaces;
using ApplicationCommon.Localization;
using ApplicationCommon.Translations;
using Microsoft.Extensions.Localization;

namespace NortaNor.Core.Localization
{

    public class CustomStringLocalizer : ICustomStringLocalizer, IScopedServiceDecorator
    {
        private readonly ITranslationScopedService _translationScopedService;

        public CustomStringLocalizer(ITranslationScopedService translationScopedService)
        {
            _translationScopedService = translationScopedService;
        }
        public LocalizedString this[string name]
        {
            get
            {
                var value = _translationScopedService.GetString(name);
                return new LocalizedString(name, value);
            }
        }
        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                // The arguments fill placeholders in the fetched text, so a text containing {1}
                // with only one argument throws FormatException.
                var value = string.Format(_translationScopedService.GetString(name), arguments);
                return new LocalizedString(name, value);
            }
        }
        public LocalizedString this[Translations translation]
        {
            get
            {
                // An enum value with no defined member name makes Enum.GetName return null.
                var name = Enum.GetName(typeof(Translations), translation);
                var value = _translationScopedService.GetString(name);
                return new LocalizedString(name, value);
            }
        }
        public LocalizedString this[Translations translation, params object[] arguments]
        {
            get
            {
                var name = Enum.GetName(typeof(Translations), translation);
                var value = string.Format(_translationScopedService.GetString(name), arguments);
                return new LocalizedString(name, value);
            }
        }

        /// <summary>
        /// includeParentCultures is not read. The result is a list copy of the current culture's
        /// resources, each paired as identity name and Text_0.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)

        {
            return _translationScopedService.Culture.Resources.Select(x => new LocalizedString(x.IdentityName, x.Text_0)).ToList();
        }

        public string GetString(Translations translation)
        {
            return this[translation].Value;
        }
        public string GetString(Translations translation, params object[] arguments)
        {
            return this[translation, arguments].Value;
        }
    }
    public class CustomStringLocalizer<T> : CustomStringLocalizer, ICustomStringLocalizer<T>
    {
        public CustomStringLocalizer(ITranslationScopedService translationScopedService) : base(translationScopedService)
        {

        }
    }
}

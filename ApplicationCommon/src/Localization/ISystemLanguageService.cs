using System.Threading.Tasks;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// Fetches the languages and the texts from the gateway into the store and LiteDB.
    /// </summary>
    public interface ISystemLanguageService
    {
        Task<bool> SynchronizeTranlsationsLanguages();
        Task<bool> SynchronizeTranlsationsTexts();
        Task<bool> TranslationsLanguagesShouldBeUpdated();
        Task<bool> TranslationsTextsShouldBeUpdated();
    }
}

/*
 * Record of the gateway's languages table, fetched through GetRemoteRecordsAsync; the store keys
 * it by TwoLetterISOLanguageName in lower case and copies its plural rules onto that language's
 * Culture.
 */
using ApplicationCommon.Interfaces;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// A record of the gateway's languages table.
    /// </summary>
    public class TranslationLanguage : ITranslationLanguage, ITranslationsEntityDecorator
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string TwoLetterISOLanguageName { get; set; }
        public string Numbers_Text_0 { get; set; }
        public string Numbers_Text_1 { get; set; }
        public string Numbers_Text_2 { get; set; }
        public long Timestamp { get; set; }
    }
}

/*
 * Record of the gateway's texts table; the marker interface lets GetRemoteRecordsAsync fetch it,
 * and the store keeps only its IdentityName and the three forms.
 */
using ApplicationCommon.Interfaces;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// A record of the gateway's translated texts table.
    /// </summary>
    public class TranslatedText : ITranslatedText, ITranslationsEntityDecorator
    {
        public int Id { get; set; }
        public string IdentityName { get; set; }
        public string LanguageSymbol { get; set; }
        public string Text_0 { get; set; }
        public string Text_1 { get; set; }
        public string Text_2 { get; set; }
        public long Timestamp { get; set; }
    }
}

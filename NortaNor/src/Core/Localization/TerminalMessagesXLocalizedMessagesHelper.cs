using ApplicationCommon.Localization;

namespace NortaNor.Core.Localization
{
    /// <summary>
    /// währen der communication z.b. PayOne, messages come as text, not as code
    /// becouse some messages are dynamic, we cannot use common localization feature
    /// </summary>
    public class TerminalMessagesXLocalizedMessagesHelper
    {
        private readonly ICustomStringLocalizer _customStringLocalizer;

        public TerminalMessagesXLocalizedMessagesHelper(ICustomStringLocalizer customStringLocalizer)
        {
            _customStringLocalizer = customStringLocalizer;
        }
        /// <summary>
        /// Terminal messages arrive as free text; only exact matches are translated, and anything
        /// else is passed through unchanged.
        /// </summary>
        public string GetTranslatedMessage(string messageFromTerminal)
        {
            switch (messageFromTerminal)
            {
                case "Brak skonfigurowanego połączenia z urządzeniem":
                    return _customStringLocalizer.GetString(ApplicationCommon.Translations.Translations.Brak_skonfigurowanego_połączenia_z_urządzeniem);
                case "test1":
                    return "test";
                case "test2":
                    return "test";

                default:
                    return messageFromTerminal;
            }
        }
    }
}

using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.Localization;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class PluralFormsTests
    {
        /// <summary>
        /// The countdown text with the plural rules of its language, both as the gateway gives them.
        /// </summary>
        private static async Task<(TranslationLanguage, Resource)> countdown(string symbol)
        {
            var client = new GatewayInternalApiClient(new GatewayInternalApiSettigns { BaseUrl = Servers.Gateway });
            var language = (await client.GetRemoteRecordsAsync<TranslationLanguage>(0, 3000, "GetTranslationsLanguagesRecords")).Single(x => x.Symbol == symbol);
            var text = (await client.GetRemoteRecordsAsync<TranslatedText>(0, 3027, "GetTranslatedTexts", new() { { "languageSymbol", symbol } }))
                .Single(x => x.IdentityName == nameof(Translations.Translations._2649_Zmiana_zostanie_zatwierdzona_za_X_sekund));
            return (language, new Resource { IdentityName = text.IdentityName, Text_0 = text.Text_0, Text_1 = text.Text_1, Text_2 = text.Text_2 });
        }

        /// <summary>
        /// One count for each rule: an exact number (of the count's absolute value), an ending, no
        /// rule (an exact number is not an ending), the longest ending.
        /// </summary>
        [Fact]
        public async Task GetCorrectStringPicksThePolishForm()
        {
            var (polish, resource) = await countdown("PL");
            string form(int count) => resource.GetCorrectString(polish.Numbers_Text_0, polish.Numbers_Text_1, polish.Numbers_Text_2, count)[^7..];

            Assert.Equal(new[] { "sekundę", "sekundę", "sekundy", " sekund", " sekund" }, new[] { 1, -1, 22, 21, 12 }.Select(form));
        }

        [Fact]
        public async Task AnEmptyFormGivesTheFirst()
        {
            var (_, resource) = await countdown("EN");

            Assert.Equal("The change will be confirmed in {0} second", resource.GetCorrectString("=1", "2", "", 2));
        }
    }
}

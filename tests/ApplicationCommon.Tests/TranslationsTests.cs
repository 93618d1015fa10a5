using ApplicationCommon.InternalApi.Gateway;
using ApplicationCommon.InternalApi.Gateway.DTO.Synchronization;
using ApplicationCommon.Localization;
using LiteDB;
using Xunit;

namespace ApplicationCommon.Tests
{
    public class TranslationsTests
    {
        private readonly GatewayInternalApiClient _client = new(new GatewayInternalApiSettigns { BaseUrl = Servers.Gateway });

        private Task<List<TranslatedText>> texts(long start, long end, string languageSymbol) =>
            _client.GetRemoteRecordsAsync<TranslatedText>(start, end, "GetTranslatedTexts", new Dictionary<string, string> { { "languageSymbol", languageSymbol } });

        [Fact]
        public async Task TheRecordsOfATableBetweenTwoTimestampsPerLanguage()
        {
            long lastText = await _client.GetLastTimestampAsync(SynchronizableTableNames.TranslatedTextsTables);
            long lastLanguage = await _client.GetLastTimestampAsync(SynchronizableTableNames.TranslationsLanguages);
            var languages = await _client.GetRemoteRecordsAsync<TranslationLanguage>(0, 1000, "GetTranslationsLanguagesRecords");
            var changed = await texts(1500, lastText, "EN");

            Assert.Equal((3027, 3000), (lastText, lastLanguage));
            Assert.Equal(new[] { "pl", "en" }, languages.Select(x => x.TwoLetterISOLanguageName));
            Assert.Equal(new[] { "Sign in", "Sign in to the workstation" }, changed.Select(x => x.Text_0));
            Assert.All(changed, x => Assert.Equal("EN", x.LanguageSymbol));
        }

        [Fact]
        public async Task TheStartIsLeftOutAndTheEndTakenIn()
        {
            Assert.Equal(new[] { "LogintoStarter" }, (await texts(2004, 2006, "PL")).Select(x => x.IdentityName));
            Assert.Equal(27, (await texts(0, 3027, "DE")).Count);
            Assert.Empty(await texts(0, 3027, "XX"));
        }

        [Fact]
        public async Task UnknownActionsAndTablesThrow()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetRemoteRecordsAsync<TranslatedText>(0, 1, "GetSomethingElse"));
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetRemoteRecordsAsync<TranslatedText>(0, 1, "GetTranslatedTexts"));
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetLastTimestampAsync((SynchronizableTableNames)7));
        }

        /// <summary>
        /// Languages and cultures go into LiteDB and come back as the program keeps them, and a
        /// later record replaces the text of the same name only.
        /// </summary>
        [Fact]
        public async Task TheStoreKeepsTheTextsOfEachLanguageThroughLiteDB()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var polish = (await _client.GetRemoteRecordsAsync<TranslationLanguage>(0, 3000, "GetTranslationsLanguagesRecords")).Single(x => x.Symbol == "PL");
            LanguagesTranslationsStore.SetLanguageTranslations(polish, (await texts(0, 1999, "PL")).Cast<ITranslatedText>().ToList());
            LanguagesTranslationsStore.SetLanguageTranslations(polish, new List<ITranslatedText> { new TranslatedText { IdentityName = "PasswordInput", Text_0 = "Hasło dostępu" } });
            try
            {
                using (var db = new LiteDatabase("Filename=" + file + ";Connection=Shared;"))
                {
                    db.GetCollection<ITranslationLanguage>().Insert(new List<ITranslationLanguage> { polish });
                    db.GetCollection<Culture>().Insert(LanguagesTranslationsStore.LanguageTranslations.Values.ToList());
                }
                LanguagesTranslationsStore.LanguageTranslations.Clear();
                using (var db = new LiteDatabase("Filename=" + file + ";Connection=Shared;"))
                {
                    LanguagesTranslationsStore.SetLanguages(db.GetCollection<ITranslationLanguage>().FindAll().ToList());
                    LanguagesTranslationsStore.SetLanguageTranslations(db.GetCollection<Culture>().FindAll().ToList());
                }
            }
            finally
            {
                File.Delete(file);
            }

            var culture = LanguagesTranslationsStore.LanguageTranslations["pl"];
            Assert.Equal("Polski", LanguagesTranslationsStore.Languages["pl"].Name);
            Assert.Equal("Hasło dostępu", culture.Resources.Single(x => x.IdentityName == "PasswordInput").Text_0);
            Assert.Equal("Anuluj", culture.Resources.Single(x => x.IdentityName == "_354_Anuluj").Text_0);
            Assert.Equal(25, culture.Resources.Count);
            Assert.Equal("12,13,14", culture.Numbers_Text_2);
        }
    }
}

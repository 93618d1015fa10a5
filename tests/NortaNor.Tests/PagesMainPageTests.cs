/*
 * Exercises the main page after sign-in: the portal tab, tabs opened by new-window requests, tab
 * selection and closing, the status bar with its history, the theme toggle and translation sync.
 * The tests read WebViewTabService from the session's service provider, so tab state is checked
 * alongside the rendered screen text. One test clears a static field of SynchronizationService so
 * that synchronization runs again in this process.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using ApplicationCommon.Localization;
using LiteDB;
using NortaNor.Core.Localization;
using NortaNor.Core.WebViewTab;
using Xunit;

namespace NortaNor.Tests
{
    public class PagesMainPageTests
    {
        [Fact]
        public void MainPage_OpensThePortal_TabsFromNewWindows_StatusBarAndItsMenu_Theme()
        {
            using var app = PagesSession.Start();
            app.SignIn();
            var tabs = app.Service<WebViewTabService>();

            var screen = app.WaitFor("Label \"Drukarka fiskalna: włączona\"");
            Assert.Contains($"Web view {app.PortalUrl} (loaded, HTTP 200, title \"Hotel portal\")", screen);

            // A new-window request adds a second tab and shows it instead of the portal, whose web
            // view leaves the screen.
            screen = app.Do($"newwindow {app.Server}portal/reservations");
            Assert.Equal(2, tabs.WebViewTabs.Count);
            Assert.Contains($"Web view {app.Server}portal/reservations", screen);
            Assert.DoesNotContain($"Web view {app.PortalUrl} ", screen);

            // Clicking 1 brings the portal tab back as the selected one.
            screen = app.Do("click 1");
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            Assert.Same(tabs.WebViewTabs[0], tabs.SelectedWebView());

            // Close buttons are named by tab Id; closing the reservations tab leaves only the
            // portal.
            screen = app.Do($"click closeWebViewButton{tabs.WebViewTabs[1].Id}");
            Assert.Single(tabs.WebViewTabs);
            Assert.DoesNotContain("reservations", screen);

            app.Do("click Restart drukarki fiskalnej");
            screen = app.WaitFor("Label \"Restarting the fiscal printer\"");
            screen = app.Do("click Historia");
            // The history above the status bar lists the message under its time.
            Assert.Matches($"Label \"{DateTime.Now:yyyy-MM-dd} [0-9:]+ *\"\\n *Label \"Restarting the fiscal printer\"", screen);
            app.WaitFor("Label \"Drukarka fiskalna: włączona\"");

            // Each click on Motyw flips the theme, first to Dark and then back to Light, as the
            // screen header shows.
            Assert.StartsWith("== MainPage (theme Dark)", app.Do("click Motyw"));
            Assert.StartsWith("== MainPage (theme Light)", app.Do("click Motyw"));
            Assert.Empty(app.Platform.UnhandledExceptions);
        }

        [Fact]
        public void ClosingTheSelectedTab_SelectsTheTabItWasOpenedFrom_AndTheLastTabStays()
        {
            using var app = PagesSession.Start();
            app.SignIn();
            var tabs = app.Service<WebViewTabService>();
            // The list holds three tabs in opening order: the portal, a and b.
            app.Do($"newwindow {app.Server}portal/a");
            app.Do($"newwindow {app.Server}portal/b");
            var (portal, a, b) = (tabs.WebViewTabs[0], tabs.WebViewTabs[1], tabs.WebViewTabs[2]);

            // With a selected after the portal, closing a must select the portal, not its
            // neighbour b.
            app.Do($"click webWievTab{portal.Id}");
            app.Do($"click webWievTab{a.Id}");
            app.Do($"click closeWebViewButton{a.Id}");
            Assert.Same(portal, tabs.SelectedWebView());

            // Once b is closed the portal is the last tab, and closing it directly through the
            // service must keep it open and still on screen.
            app.Do($"click closeWebViewButton{b.Id}");
            app.Platform.Invoke(() => tabs.CloseTab(portal.Id));
            var screen = app.Do("show");
            Assert.Equal(portal, Assert.Single(tabs.WebViewTabs));
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            Assert.DoesNotContain("U+F00D", screen);
        }

        [Fact]
        public void ATextChangedOnTheServerAfterTheStart_ReachesTheStoreAndLiteDB_ThroughTheMainPagesSynchronization()
        {
            const string dataFileName = "pages-synchronization.json";
            // A data file of its own lets this test edit server data without changing the server
            // the other tests share.
            using var app = PagesSession.Start(server: PagesSession.StartServer("1.0.0", dataFileName));
            app.WaitFor("Picker");

            var data = JsonNode.Parse(File.ReadAllText(PagesSession.DataFile(dataFileName)));
            var texts = data["TranslatedTexts"].AsArray();
            var text = texts.Single(t => (string)t["LanguageSymbol"] == "EN" && (string)t["IdentityName"] == "PrzychodniePowinnyBycWydrukowane");
            string changed = "The daily reports should be printed by " + Guid.NewGuid().ToString("N")[..6];
            text["Text_0"] = changed;
            text["Timestamp"] = texts.Max(t => (long)t["Timestamp"]) + 1;
            File.WriteAllText(PagesSession.DataFile(dataFileName), data.ToJsonString());
            // A main page opened earlier in this process has synchronized within the last 20 minutes.
            typeof(SynchronizationService).GetField("lastSynchronizationDatetime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);

            app.SignIn();
            // The test passes once the changed text is both in the in-memory
            // LanguagesTranslationsStore and in the LiteDB file; shared connection mode lets the
            // test open the file while the app uses it.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxtaTra", "TranslationsliteDB.db");
            bool stored(IEnumerable<Culture> cultures) => cultures.Any(c => c.Name == "en" && c.Resources.Any(r => r.Text_0 == changed));
            Assert.True(app.Platform.WaitUntil(() =>
            {
                using var db = new LiteDatabase($"Filename={file};Connection=Shared;");
                return stored(LanguagesTranslationsStore.LanguageTranslations.Values) && stored(db.GetCollection<Culture>().FindAll());
            }, TimeSpan.FromSeconds(20)), app.Output);
        }
    }
}

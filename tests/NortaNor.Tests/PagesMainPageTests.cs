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

            var screen = app.WaitFor("Label \"Fiscal printer: on\"");
            Assert.Contains($"Web view {app.PortalUrl} (loaded, HTTP 200, title \"Hotel portal\")", screen);

            screen = app.Do($"newwindow {app.Server}portal/reservations");
            Assert.Equal(2, tabs.WebViewTabs.Count);
            Assert.Contains($"Web view {app.Server}portal/reservations", screen);
            Assert.DoesNotContain($"Web view {app.PortalUrl} ", screen);

            screen = app.Do("click 1");
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            Assert.Same(tabs.WebViewTabs[0], tabs.SelectedWebView());

            screen = app.Do($"click closeWebViewButton{tabs.WebViewTabs[1].Id}");
            Assert.Single(tabs.WebViewTabs);
            Assert.DoesNotContain("reservations", screen);

            app.Do("click Restart fiscal printer");
            screen = app.WaitFor("Label \"Restarting the fiscal printer\"");
            screen = app.Do("click History");
            // The history above the status bar lists the message under its time.
            Assert.Matches($"Label \"{DateTime.Now:yyyy-MM-dd} [0-9:]+ *\"\\n *Label \"Restarting the fiscal printer\"", screen);
            app.WaitFor("Label \"Fiscal printer: on\"");

            Assert.StartsWith("== MainPage (theme Dark)", app.Do("click Theme"));
            Assert.StartsWith("== MainPage (theme Light)", app.Do("click Theme"));
            Assert.Empty(app.Platform.UnhandledExceptions);
        }

        [Fact]
        public void ClosingTheSelectedTab_SelectsTheTabItWasOpenedFrom_AndTheLastTabStays()
        {
            using var app = PagesSession.Start();
            app.SignIn();
            var tabs = app.Service<WebViewTabService>();
            app.Do($"newwindow {app.Server}portal/a");
            app.Do($"newwindow {app.Server}portal/b");
            var (portal, a, b) = (tabs.WebViewTabs[0], tabs.WebViewTabs[1], tabs.WebViewTabs[2]);

            app.Do($"click webWievTab{portal.Id}");
            app.Do($"click webWievTab{a.Id}");
            app.Do($"click closeWebViewButton{a.Id}");
            Assert.Same(portal, tabs.SelectedWebView());

            app.Do($"click closeWebViewButton{b.Id}");
            app.Platform.Invoke(() => tabs.CloseTab(portal.Id));
            var screen = app.Do("show");
            Assert.Equal(portal, Assert.Single(tabs.WebViewTabs));
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            Assert.DoesNotContain("U+F00D", screen);
        }
    }
}

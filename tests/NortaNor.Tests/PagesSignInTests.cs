/*
 * Covers the sign-in page: the language picker, the refusals for an unknown e-mail, a wrong
 * password and an unreachable server, and a sign-in that succeeds and stores the tokens with the
 * chosen culture. Each test runs its own PagesSession and ends by checking that no exception went
 * unhandled.
 */
using Xunit;

namespace NortaNor.Tests
{
    public class PagesSignInTests
    {
        [Fact]
        public void SignIn_SwitchesLanguage_ShowsEachRefusal_AndOpensTheMainPage()
        {
            using var app = PagesSession.Start();

            var screen = app.WaitFor("Picker");
            Assert.Contains("of: Deutsch | English | Polski", screen);
            screen = app.Do("pick 4 English");
            Assert.Contains("Label \"Sign in to the workstation\"", screen);
            Assert.Contains("[1] Entry \"\" (E-mail address)", screen);
            Assert.Contains("[3] Button \"Sign in\"", screen);

            // Empty fields are an unknown e-mail to the server.
            app.Do("click 3");
            app.WaitFor("Label \"The reception has not confirmed these sign-in details\"");

            app.Do("type 1 nikt@podlipami.example");
            app.Do("type 2 " + PagesSession.Password);
            app.Do("click 3");
            app.WaitFor("Label \"The reception has not confirmed these sign-in details\"");

            app.Do("type 1 " + PagesSession.Email);
            app.Do("type 2 Lipa2023!");
            app.Do("click 3");
            app.WaitFor("Label \"Incorrect password\"");

            // Enter while the sign-in runs does not start a second one.
            app.Do("type 2 " + PagesSession.Password);
            // The click and Enter go straight to the platform, so Enter arrives while the first
            // sign-in runs; exactly one MainPage on the stack proves only one went through.
            app.Platform.Click("3");
            app.Platform.PressEnter();
            app.WaitFor("== MainPage");
            app.Platform.WaitForIdle();
            Assert.Single(app.Platform.Invoke(() => app.Platform.Window.Page.Navigation.NavigationStack.OfType<MainPage>().ToList()));

            // The stored configuration holds the account's client and position tokens and the
            // culture picked above.
            var stored = PagesSession.StoredClientConfiguration();
            Assert.Equal(("HPL01", "RECEPCJA1", "en"), (stored.ClientToken, stored.PositionToken, stored.CurrentCultureName));
            Assert.Empty(app.Platform.UnhandledExceptions);
        }

        [Fact]
        public void SignIn_WithTheServerDown_SaysSomethingWentWrong_AndStaysOnTheForm()
        {
            // The languages are synced once per run, from the server while it answers.
            using (var first = PagesSession.Start())
            {
                // This session only has to reach the picker and is disposed before the unreachable
                // server is used.
                first.WaitFor("Picker");
            }

            // Nothing answers at this URL, so the sign-in request fails and the form must stay
            // with the generic error.
            using var app = PagesSession.Start(server: "http://127.0.0.1:9/");
            app.WaitFor("Picker");
            app.Do("pick 4 English");
            app.Do("type 1 " + PagesSession.Email);
            app.Do("type 2 " + PagesSession.Password);
            app.Do("click 3");

            Assert.StartsWith("== LoginPage", app.WaitFor("Label \"Something went wrong\""));
            Assert.Empty(app.Platform.UnhandledExceptions);
        }
    }
}

/*
 * Drives the signed-in app through portal download links and an update offer, then checks the
 * files that land on disk. Each test starts its own PagesSession and deletes its target files
 * first, so copies from an earlier run cannot satisfy the wait. It then issues host commands
 * through Do and polls until the files appear, with the session's output as the failure message.
 */
using System.Text;
using NortaNor.Core.AppUpdate;
using ServerStandIn;
using Xunit;

namespace NortaNor.Tests
{
    public class PagesDownloadAndUpdateTests
    {
        /// <summary>
        /// Base64 of a short ASCII text that starts with a PDF header, so a saved file can be
        /// compared as text with the original string.
        /// </summary>
        private static readonly string Pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 invoice"));

        [Fact]
        public void PortalLinks_SaveBase64FileWithDetectedExtension_AndReportScheme()
        {
            using var app = PagesSession.Start();
            app.SignIn();
            var cache = app.Platform.Invoke(() => FileSystem.CacheDirectory);
            var invoice = Path.Combine(cache, "FV-7.pdf");
            var scheme = Path.Combine(cache, "Rachunek.repx");
            File.Delete(invoice);
            File.Delete(scheme);

            // The data URL carries the application/pdf type, so FV-7 is saved as FV-7.pdf; the
            // screen still shows the portal, so the link does not navigate the web view.
            var screen = app.Do($"go http://portal.downloadfile/?parameters=url-data:application/pdf;base64,{Pdf}&downloadedfilename-FV-7");
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            app.Do("go http://portal.downloadreportscheme/?parameters=url-report-schemes/Rachunek&downloadedfilename-Rachunek");

            // Downloads finish after the command returns, hence the poll.
            Assert.True(app.Platform.WaitUntil(() => File.Exists(invoice) && File.Exists(scheme), TimeSpan.FromSeconds(10)), app.Output);
            Assert.Equal("%PDF-1.4 invoice", File.ReadAllText(invoice));
            Assert.Contains("<", File.ReadAllText(scheme));
        }

        [Fact]
        public void DownloadRules_MagicBytesWithoutMime_KeptExtension_BadBase64AndMissingParameters()
        {
            using var app = PagesSession.Start();
            app.SignIn();
            var cache = app.Platform.Invoke(() => FileSystem.CacheDirectory);
            // No MIME type precedes these bytes; the wait below expects the file to be named
            // logo.png from its content alone.
            var png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            foreach (var name in new[] { "logo.png", "notes.txt", "broken" })
                File.Delete(Path.Combine(cache, name));

            app.Do($"go http://portal.downloadfile/?parameters=url-{png}&downloadedfilename-logo");
            // A name that already has an extension keeps it: the file is notes.txt, not
            // notes.txt.pdf.
            app.Do($"go http://portal.downloadfile/?parameters=url-data:application/pdf;base64,{Pdf}&downloadedfilename-notes.txt");
            // Undecodable base64 must save nothing, which is checked below by the absence of any
            // broken* file.
            app.Do("go http://portal.downloadfile/?parameters=url-data:application/pdf;base64,%%%&downloadedfilename-broken");
            var screen = app.Do("go http://portal.downloadfile/bare");

            Assert.True(app.Platform.WaitUntil(() => File.Exists(Path.Combine(cache, "logo.png")) && File.Exists(Path.Combine(cache, "notes.txt")), TimeSpan.FromSeconds(10)), app.Output);
            Assert.False(Directory.EnumerateFiles(cache, "broken*").Any());
            Assert.Contains($"Web view {app.PortalUrl} ", screen);
            Assert.Empty(app.Platform.UnhandledExceptions);
        }

        [Fact]
        public void NewerVersionOnTheServer_ShowsThePopup_AndDownloadsThePackage()
        {
            // Removing a package left by an earlier run keeps the wait below from passing at once.
            if (File.Exists(Updater.FilePath))
                File.Delete(Updater.FilePath);
            using var app = PagesSession.Start(offerUpdate: true);

            app.WaitFor("== UpdatePopup");
            app.Do("click Pobierz");

            Assert.True(app.Platform.WaitUntil(() => File.Exists(Updater.FilePath), TimeSpan.FromSeconds(10)), app.Output);
            var package = Path.Combine(Path.GetDirectoryName(StandInServer.DefaultDataFile), "packages", "NortaNor-1.1.0.msix");
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Updater.FilePath));
            Assert.Contains("[3] Button \"", app.WaitFor("== LoginPage"));
        }
    }
}

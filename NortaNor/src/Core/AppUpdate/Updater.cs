/*
 * Downloads the latest installation package to a fixed file in the machine-wide application data
 * folder, then raises the shared IsPendingUpdate flag. UpdateApp has the shape of an event handler
 * and opens that file through the shell only while the flag is set, then clears it. DownloadUpdate
 * must succeed before UpdateApp does anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ApplicationCommon.InstallHelper;
using Microsoft.Maui.ApplicationModel;

namespace NortaNor.Core.AppUpdate
{
    public class Updater
    {
        public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HotelOnline");
        public static string FilePath
        {
            get
            {
                return Path.Combine(DirectoryPath, "AppUpdate.msix");
            }
        }

        public static async Task<bool> DownloadUpdate()
        {
            try
            {
                var url = await StarterInstallHelper.GetUrlToLastInstallationPackage();

                if (!Directory.Exists(DirectoryPath))
                {
                    Directory.CreateDirectory(DirectoryPath);
                }

                using (HttpClient client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
                        // The whole package is held in memory and overwrites any earlier download
                        // at FilePath; the flag is raised only after the write succeeds.
                        File.WriteAllBytes(FilePath, fileBytes);

                        VirtualEnvironmentVariables.IsPendingUpdate = true;

                        return true;
                    }
                    else
                    {
                        // A non-success status returns false and leaves the flag as it was, while
                        // an exception clears it.
                        return false;
                    }
                }
            }
            catch
            {
                VirtualEnvironmentVariables.IsPendingUpdate = false;
                return false;
            }
        }

        public static void UpdateApp(object sender, EventArgs e)
        {
            try
            {
                if (VirtualEnvironmentVariables.IsPendingUpdate)
                {
                    // With UseShellExecute the package is opened by the application associated
                    // with its extension; if Start throws, the flag stays set and the error is
                    // swallowed.
                    Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
                    VirtualEnvironmentVariables.IsPendingUpdate = false;
                }
            }
            catch
            {
            }

            return;
        }
    }
}

// Stands in for the Windows print spooler, together with stubs/winspool (libwinspool.drv.so): each
// job becomes one file in a folder per printer name under the spool root, which is the environment
// variable NORTANOR_SPOOL_DIR, or nortanor-spool in the temp folder when it is not set.
using System;
using System.IO;
using System.Threading;

namespace Spire.Pdf
{
    internal static class SpoolFolder
    {
        private static int _jobNumber;

        /// <summary>
        /// Writes the job under a temporary name first, so a reader of the folder never sees half a
        /// job. A printer with no name is the default printer.
        /// </summary>
        internal static void Write(string printerName, string extension, byte[] job)
        {
            var root = Environment.GetEnvironmentVariable("NORTANOR_SPOOL_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "nortanor-spool");
            }

            var name = string.IsNullOrEmpty(printerName) ? "default" : printerName.Replace('/', '_').Replace('\\', '_');
            var folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);

            var fileName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{Interlocked.Increment(ref _jobNumber):D6}";
            var temporary = Path.Combine(folder, "." + fileName + ".tmp");
            File.WriteAllBytes(temporary, job);
            File.Move(temporary, Path.Combine(folder, fileName + extension));
        }
    }
}

/*
 * Sends ready-made printer bytes to a named Windows printer as a single RAW spooler job. Print
 * checks its inputs, and BuildDocument wraps the non-empty rows in fixed command sequences. Print
 * then opens the printer, starts a document and a page, and writes everything in one WritePrinter
 * call. The finally block ends the page and document only if they were started and always closes
 * the opened handle. Win32 failures surface as a Win32Exception carrying the last error code.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace NortaNor.Core.Printer
{
    internal static class RawPrinterService
    {
        /// <summary>
        /// Written by BuildDocument: the first three go before the rows in this order, and the last
        /// two go after them.
        /// </summary>
        private static readonly byte[] InitializePrinterCommand = { 0x1B, 0x40 };
        private static readonly byte[] CancelKanjiCharacterModeCommand = { 0x1C, 0x2E };
        private static readonly byte[] SelectCp852CodeTableCommand = { 0x1B, 0x74, 0x12 };
        private static readonly byte[] FeedBeforeCutCommand = { 0x1B, 0x64, 0x03 };
        private static readonly byte[] FullCutCommand = { 0x1D, 0x56, 0x00 };

        public static void Print(string printerName, IReadOnlyCollection<byte[]> rows, string codePage)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new InvalidOperationException("Nie skonfigurowano drukarki dla stanowiska.");
            }

            ArgumentNullException.ThrowIfNull(rows);

            // Null or empty rows don't count. [null, empty] throws, while [null, a row with bytes]
            // prints that one row.
            if (rows.Count == 0 || rows.All(row => row == null || row.Length == 0))
            {
                throw new InvalidOperationException("WKF nie zwróciło danych ESC/POS do wydrukowania.");
            }

            // Built before the printer is opened, so an unsupported code page throws without
            // touching the spooler.
            var document = BuildDocument(rows, codePage);

            // Opened outside the try, so a failed open throws without reaching ClosePrinter.
            if (!OpenPrinter(printerName, out var printerHandle, IntPtr.Zero))
            {
                throw CreateWin32Exception("Nie można otworzyć drukarki.");
            }

            // Track which stages succeeded so the finally block undoes only those, the page before
            // the document.
            var documentStarted = false;
            var pageStarted = false;

            try
            {
                var documentInfo = new DocumentInfo
                {
                    DocumentName = "Paragon fiskalny WKF",
                    OutputFile = null,
                    DataType = "RAW"
                };

                // Level 1 tells the spooler to read the DocumentInfo layout, and a return of 0
                // means the job was not created. The RAW data type passes the bytes to the printer
                // unchanged.
                if (StartDocPrinter(printerHandle, 1, ref documentInfo) == 0)
                {
                    throw CreateWin32Exception("Nie można rozpocząć zadania wydruku.");
                }

                documentStarted = true;

                if (!StartPagePrinter(printerHandle))
                {
                    throw CreateWin32Exception("Nie można rozpocząć strony wydruku.");
                }

                pageStarted = true;

                // A short write fails too. For example, 300 of 512 bytes written gives a message
                // with 300/512.
                if (!WritePrinter(printerHandle, document, document.Length, out var bytesWritten) || bytesWritten != document.Length)
                {
                    throw CreateWin32Exception($"Nie zapisano całego wydruku do bufora drukarki ({bytesWritten}/{document.Length} bajtów).");
                }
            }
            finally
            {
                if (pageStarted)
                {
                    EndPagePrinter(printerHandle);
                }

                if (documentStarted)
                {
                    EndDocPrinter(printerHandle);
                }

                ClosePrinter(printerHandle);
            }
        }

        private static byte[] BuildDocument(IEnumerable<byte[]> rows, string codePage)
        {
            if (!IsCp852(codePage))
            {
                throw new NotSupportedException($"Drukowanie ESC/POS nie obsługuje strony kodowej '{codePage}'.");
            }

            using var output = new MemoryStream();
            output.Write(InitializePrinterCommand);
            output.Write(CancelKanjiCharacterModeCommand);
            output.Write(SelectCp852CodeTableCommand);

            foreach (var row in rows)
            {
                if (row != null && row.Length > 0)
                {
                    output.Write(row, 0, row.Length);
                }
            }

            output.Write(FeedBeforeCutCommand);
            output.Write(FullCutCommand);

            return output.ToArray();
        }

        /// <summary>
        /// A blank or null value means the default cp852. Otherwise "cp852", "ibm852" or "852" is
        /// accepted in any case, so "IBM852" passes and "utf-8" makes BuildDocument throw.
        /// </summary>
        private static bool IsCp852(string codePage)
        {
            return string.IsNullOrWhiteSpace(codePage)
                || codePage.Equals("cp852", StringComparison.OrdinalIgnoreCase)
                || codePage.Equals("ibm852", StringComparison.OrdinalIgnoreCase)
                || codePage.Equals("852", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the error that the failed import recorded, which works because each import sets
        /// SetLastError. Call it right after the failing call.
        /// </summary>
        private static Win32Exception CreateWin32Exception(string message)
        {
            return new Win32Exception(Marshal.GetLastWin32Error(), message);
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printerHandle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printerHandle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printerHandle, int level, ref DocumentInfo documentInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printerHandle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printerHandle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printerHandle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printerHandle, byte[] bytes, int byteCount, out int bytesWritten);

        /// <summary>
        /// The field order and LPWStr strings must match what StartDocPrinter reads at level 1.
        /// Reordering the fields would misplace the strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DocumentInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DocumentName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string OutputFile;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string DataType;
        }
    }
}

using ApplicationCommon.InternalApi.IxtaTra;
using ApplicationCommon.Localization;
using CommunityToolkit.Maui.Storage;
using NLog;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NortaNor.Core
{
    internal class FilesDownloadManager
    {
        private readonly IxtaTraInternalApiClient _ixtaTraInternalApiClient;
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly ILogger _logger;
        private readonly IFileSaver _fileSaver;

        public FilesDownloadManager(ICustomStringLocalizer customStringLocalizer, IxtaTraInternalApiClient ixtaTraInternalApiClient, ILogger logger, IFileSaver fileSaver)
        {
            _ixtaTraInternalApiClient = ixtaTraInternalApiClient;
            _customStringLocalizer = customStringLocalizer;
            _logger = logger;
            _fileSaver = fileSaver;
        }

        /// <summary>
        /// Posts to the URL and saves the response body as a .repx file; an empty body or an error
        /// status saves nothing.
        /// </summary>
        internal async Task DownloadSchemeFileAsync(string url, string fileName)
        {
            try
            {
                // An error status throws here, so an error body is never saved as the file.
                var response = await _ixtaTraInternalApiClient.httpClient.PostAsync(url, null);
                response.EnsureSuccessStatusCode();

                var fileBytes = await response.Content.ReadAsByteArrayAsync();

                if (fileBytes != null && fileBytes.Length > 0)
                {
                    fileName += ".repx";
                    string folderPath = Microsoft.Maui.Storage.FileSystem.CacheDirectory;
                    using var stream = new MemoryStream(fileBytes);
                    await _fileSaver.SaveAsync(folderPath, fileName, stream);


                }



            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Accepts a data URI or bare base64; errors, such as bad base64, are logged and nothing is
        /// saved.
        /// </summary>
        internal async Task DownloadFileFromBase64Async(string downloadUrl, string fileName)
        {
            try
            {
                string base64Data;

                // If it's a data URI, extract just the base64 part
                if (downloadUrl.Contains("base64,"))
                {
                    // Adding 7 skips the length of "base64,", so "data:x;base64,QUJD" gives
                    // "QUJD".
                    base64Data = downloadUrl.Substring(downloadUrl.IndexOf("base64,") + 7);
                }
                else
                {
                    // Assume it's already just base64 data
                    base64Data = downloadUrl;
                }

                // Convert Base64 to byte array
                byte[] fileBytes = Convert.FromBase64String(base64Data);

                // Detect file extension from data URI or file content
                if (!Path.HasExtension(fileName))
                {
                    // The extension is added only when the name has none, and stays unset when
                    // nothing is detected.
                    string detectedExtension = DetectFileExtensionFromBase64(downloadUrl, fileBytes);
                    if (!string.IsNullOrEmpty(detectedExtension))
                    {
                        fileName += detectedExtension;
                    }
                }

               

                string folderPath = Microsoft.Maui.Storage.FileSystem.CacheDirectory;


                using var stream = new MemoryStream(fileBytes);
                await _fileSaver.SaveAsync(folderPath, fileName, stream);

            
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// The MIME type is tried first; when it is missing or unknown, the file's leading bytes
        /// decide.
        /// </summary>
        private string DetectFileExtensionFromBase64(string downloadUrl, byte[] fileBytes)
        {
            // First try to detect from MIME type in data URI
            if (downloadUrl.StartsWith("data:"))
            {
                int semicolonIndex = downloadUrl.IndexOf(";");
                // A value greater than 5 requires a non-empty type between "data:" and ";".
                if (semicolonIndex > 5) // "data:" is 5 characters
                {
                    string mimeType = downloadUrl.Substring(5, semicolonIndex - 5);
                    string extensionFromMime = GetExtensionFromMimeType(mimeType);
                    if (!string.IsNullOrEmpty(extensionFromMime))
                    {
                        return extensionFromMime;
                    }
                }
            }

            // If MIME type not available or not recognized, detect from file magic bytes
            return DetectExtensionFromMagicBytes(fileBytes);
        }

        /// <summary>
        /// Compared in lower case; an unknown type gives an empty string.
        /// </summary>
        private string GetExtensionFromMimeType(string mimeType)
        {
            return mimeType.ToLower() switch
            {
                "application/pdf" => ".pdf",
                "application/vnd.ms-excel" => ".xls",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
                "application/msword" => ".doc",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
                "message/rfc822" => ".mht",
                "text/html" => ".html",
                "text/plain" => ".txt",
                "text/csv" => ".csv",
                "image/jpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "image/bmp" => ".bmp",
                "image/tiff" => ".tiff",
                "image/webp" => ".webp",
                "image/svg+xml" => ".svg",
                _ => ""
            };
        }

        private string DetectExtensionFromMagicBytes(byte[] fileBytes)
        {
            // Inputs shorter than four bytes give no extension, so the shorter checks below apply
            // only to four bytes or more.
            if (fileBytes == null || fileBytes.Length < 4)
                return "";

            // PDF: starts with "%PDF"
            if (fileBytes.Length >= 4 && fileBytes[0] == 0x25 && fileBytes[1] == 0x50 && fileBytes[2] == 0x44 && fileBytes[3] == 0x46)
                return ".pdf";

            // PNG: starts with "\x89PNG"
            if (fileBytes.Length >= 8 && fileBytes[0] == 0x89 && fileBytes[1] == 0x50 && fileBytes[2] == 0x4E && fileBytes[3] == 0x47)
                return ".png";

            // JPEG: starts with "\xFF\xD8\xFF"
            if (fileBytes.Length >= 3 && fileBytes[0] == 0xFF && fileBytes[1] == 0xD8 && fileBytes[2] == 0xFF)
                return ".jpg";

            // GIF: starts with "GIF87a" or "GIF89a"
            if (fileBytes.Length >= 6 && fileBytes[0] == 0x47 && fileBytes[1] == 0x49 && fileBytes[2] == 0x46 && fileBytes[3] == 0x38 && (fileBytes[4] == 0x37 || fileBytes[4] == 0x39) && fileBytes[5] == 0x61)
                return ".gif";

            // BMP: starts with "BM"
            if (fileBytes.Length >= 2 && fileBytes[0] == 0x42 && fileBytes[1] == 0x4D)
                return ".bmp";

            // Office formats (ZIP-based): starts with "PK\x03\x04"
            if (fileBytes.Length >= 4 && fileBytes[0] == 0x50 && fileBytes[1] == 0x4B && fileBytes[2] == 0x03 && fileBytes[3] == 0x04)
                return ".xlsx"; // Could be .docx, .xlsx, .pptx, etc. Default to .xlsx

            // OLE format (older Office/Excel): starts with "\xD0\xCF\x11\xE0\xA1\xB1\x1A\xE1"
            if (fileBytes.Length >= 8 && fileBytes[0] == 0xD0 && fileBytes[1] == 0xCF && fileBytes[2] == 0x11 && fileBytes[3] == 0xE0 && fileBytes[4] == 0xA1 && fileBytes[5] == 0xB1 && fileBytes[6] == 0x1A && fileBytes[7] == 0xE1)
                return ".doc"; // Could be .doc, .xls, or .ppt

            // HTML: starts with "<html" or "<!DOCTYPE"
            if (fileBytes.Length >= 1 && fileBytes[0] == 0x3C)
            {
                // Only the first 100 bytes are read, so the tag has to appear near the start.
                string start = Encoding.UTF8.GetString(fileBytes.Take(100).ToArray()).ToLower();
                if (start.Contains("<html") || start.Contains("<!doctype"))
                    return ".html";
            }

            // CSV/TXT: hard to detect from magic bytes, but could check for text content
            if (IsTextFile(fileBytes))
            {
                string content = Encoding.UTF8.GetString(fileBytes.Take(1000).ToArray());
                // A comma and a newline in the first 1000 bytes are enough to treat the text as
                // CSV.
                if (content.Contains(",") && content.Contains("\n"))
                    return ".csv";
                return ".txt";
            }

            return "";
        }

        /// <summary>
        /// Counts printable ASCII, tab, LF, CR and every byte of 128 or more as text; for example
        /// 800 of 1000 gives 0.8, which is above 0.7.
        /// </summary>
        private bool IsTextFile(byte[] fileBytes)
        {
            if (fileBytes == null || fileBytes.Length == 0)
                return false;

            // Check if first 1000 bytes are mostly printable ASCII
            int printableChars = 0;
            int sampleSize = Math.Min(1000, fileBytes.Length);

            for (int i = 0; i < sampleSize; i++)
            {
                byte b = fileBytes[i];
                if ((b >= 32 && b <= 126) || b == 9 || b == 10 || b == 13) // Printable ASCII + tab, newline, carriage return
                    printableChars++;
                else if (b >= 128)
                    printableChars++; // Might be UTF-8
            }

            return ((double)printableChars / sampleSize) > 0.7; // 70% printable
        }

    }



}

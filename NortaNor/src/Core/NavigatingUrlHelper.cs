/*
 * Works out what a navigation URL asks the app to do from the segment after its first dot, and for
 * a recognised action parses the text after "parameters=" into named values. The constructor sets
 * UrlAction first and calls DecodeUrl only for the three recognised keywords, so Parameters stays
 * empty otherwise. DecodeUrl throws ArgumentException if that section is missing or empty.
 */
using System;
using System.Collections.Generic;

namespace NortaNor.Core
{
    public class NavigatingUrlHelper
    {
        private readonly string _originalUrl;
        private readonly string[] _urlParts;

        public UrlAction UrlAction { get; set; }

        public Dictionary<ParameterName, string> Parameters { get; set; }
            = new Dictionary<ParameterName, string>();

        public NavigatingUrlHelper(string url)
        {
            _originalUrl = url;
            // A URL with no dot leaves one part and has no action.
            _urlParts = url.Split('.');
            if (_urlParts.Length < 2)
            {
                UrlAction = UrlAction.None;
                return;
            }

            // Keywords are matched case-insensitively anywhere in the second segment and tested in
            // this order; for "x.downloadfile?parameters=..." that segment is
            // "downloadfile?parameters=...", giving DownloadFile.
            if (_urlParts[1].ToLower().Contains("downloadfile"))
                UrlAction = UrlAction.DownloadFile;
            else if (_urlParts[1].ToLower().Contains("downloadreportscheme"))
                UrlAction = UrlAction.DownloadReportSheme;
            else if (_urlParts[1].ToLower().Contains("openbrowser"))
                UrlAction = UrlAction.OpenBrowser;
            else
            {
                UrlAction = UrlAction.None;
                return;
            }

            DecodeUrl();
        }

        private void DecodeUrl()
        {
            // The search is case-sensitive and finds the first occurrence in the whole URL;
            // everything after it is treated as parameter text.
            int parametersStart = _originalUrl.IndexOf("parameters=");
            if (parametersStart == -1)
                throw new ArgumentException("URL missing required 'parameters=' section");

            string parametersString = _originalUrl.Substring(parametersStart + "parameters=".Length);

            if (string.IsNullOrEmpty(parametersString))
                throw new ArgumentException("Parameters section is empty");

            string[] parametersPairs = parametersString.Split('&');

            foreach (string? pair in parametersPairs)
            {
                if (string.IsNullOrEmpty(pair))
                    continue;

                // The first piece is the name and the rest is rejoined with hyphens, so values may
                // contain them: "filepath-C:/a-b.txt" gives "filepath" and "C:/a-b.txt". Pairs
                // with no hyphen or an empty value are skipped.
                string[] keyValue = pair.Split('-');
                if (keyValue.Length >= 2)
                {
                    string paramName = keyValue[0].ToLower();
                    string paramValue = string.Join("-", keyValue, 1, keyValue.Length - 1);

                    if (!string.IsNullOrEmpty(paramValue))
                    {
                        ParameterName key;

                        switch (paramName)
                        {
                            case "url":
                                key = ParameterName.Url;
                                break;

                            case "downloadedfilename":
                                key = ParameterName.DownloadedFileName;
                                break;

                            case "filepath":
                                key = ParameterName.FilePath;
                                break;

                            default:
                                key = ParameterName.Default;
                                break;
                        }

                        // A repeated name overwrites the earlier value, and every unknown name
                        // shares the Default key, so only the last one is kept.
                        Parameters[key] = paramValue;
                    }
                }
            }
        }
    }
}

/*
 * Declares two enums whose first members, Default and None, are neutral values.
 */
namespace NortaNor.Core
{
    public enum ParameterName
    {
        Default, Url, DownloadedFileName, FilePath
    }
    public enum UrlAction
    {
        None, DownloadFile, DownloadReportSheme, OpenBrowser
    }
}

// Stands in for the WebView2 WinRT projection (Microsoft.Web.WebView2.Core) that WinUI 3's WebView2
// control exposes (Windows only). The .NET build in the Microsoft.Web.WebView2 package raises its
// events as EventHandler<T>, which the app's (CoreWebView2 sender, ...) handlers do not fit, and its
// WinRT projection needs CsWinRT, which is not served here. Only the members the app's files use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable CS0067 // the headless host loads pages, it does not download them
        public event TypedEventHandler<CoreWebView2, CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal void RaiseNewWindowRequested(CoreWebView2NewWindowRequestedEventArgs args) => NewWindowRequested?.Invoke(this, args);
    }

    public class CoreWebView2Settings
    {
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    /// <summary>
    /// The browser's cookie store: the cookies the app adds and those the loaded pages set. The host
    /// sends those of an address with each page it loads.
    /// </summary>
    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> _cookies = new List<CoreWebView2Cookie>();

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            return new CoreWebView2Cookie(name, value, domain, string.IsNullOrEmpty(path) ? "/" : path);
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            _cookies.Add(cookie);
        }

        /// <summary>
        /// The cookies a request to the address carries: its host or a parent domain, a path it
        /// starts with, secure ones over https only.
        /// </summary>
        public Task<IReadOnlyList<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var address = new Uri(uri);
            IReadOnlyList<CoreWebView2Cookie> cookies = _cookies.Where(cookie =>
                (address.Host.Equals(cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase) || address.Host.EndsWith("." + cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                && address.AbsolutePath.StartsWith(cookie.Path, StringComparison.Ordinal)
                && (!cookie.IsSecure || address.Scheme == Uri.UriSchemeHttps)).ToList();
            return Task.FromResult(cookies);
        }
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }

        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsSecure { get; }
        public bool IsHttpOnly { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs()
        {
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;
    }
}

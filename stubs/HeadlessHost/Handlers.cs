// Part of the headless host, the stand-in for the Windows platform: the handlers that give the
// app's application, window, pages and web views their native side. Pages get a WinUI element (so
// the app's key handlers attach to it), web views a WebView2 control whose navigation the host
// performs as the browser engine would: it asks the app first, loads the page over HTTP, keeps
// the history and reports the result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;

namespace HeadlessHost
{
    internal class HeadlessHandler : IViewHandler
    {
        private readonly Action<string, object> _onCommand;

        public HeadlessHandler(IMauiContext mauiContext, object platformView, Action<string, object> onCommand = null)
        {
            MauiContext = mauiContext;
            PlatformView = platformView;
            _onCommand = onCommand;
        }

        public object PlatformView { get; }
        public IElement VirtualView { get; private set; }
        public IMauiContext MauiContext { get; private set; }
        public bool HasContainer { get; set; }
        public object ContainerView => null;
        IView IViewHandler.VirtualView => VirtualView as IView;

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

        public void SetVirtualView(IElement view)
        {
            VirtualView = view;
            if (view.Handler != this)
            {
                view.Handler = this;
            }

            OnConnected();
        }

        /// <summary>
        /// The native view takes the element's properties, as a handler's mapper does on connecting.
        /// </summary>
        protected virtual void OnConnected()
        {
        }

        public virtual void UpdateValue(string property)
        {
        }

        /// <summary>
        /// A navigation page's stack is shown as soon as it is asked for; other commands go to the
        /// host.
        /// </summary>
        public virtual void Invoke(string command, object args = null)
        {
            if (command == nameof(IStackNavigation.RequestNavigation) && VirtualView is IStackNavigation navigation)
            {
                navigation.NavigationFinished(((NavigationRequest)args).NavigationStack);
                return;
            }

            _onCommand?.Invoke(command, args);
        }

        public void DisconnectHandler() => VirtualView = null;

        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;

        public void PlatformArrange(Rect frame)
        {
        }
    }

    internal sealed class HeadlessWebViewHandler : HeadlessHandler
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private readonly List<string> _history = new List<string>();
        private readonly Action<string> _show;
        private int _current = -1;

        public HeadlessWebViewHandler(IMauiContext mauiContext, Action<string> show)
            : base(mauiContext, new Microsoft.UI.Xaml.Controls.WebView2 { CoreWebView2 = new CoreWebView2() })
        {
            _show = show;
        }

        public Microsoft.UI.Xaml.Controls.WebView2 Native => (Microsoft.UI.Xaml.Controls.WebView2)PlatformView;

        public string Address => _current >= 0 ? _history[_current] : null;

        /// <summary>
        /// What the page shows: its title and status, or why it did not load.
        /// </summary>
        public string State { get; private set; } = "blank";

        protected override void OnConnected() => UpdateValue(nameof(WebView.Source));

        public override void UpdateValue(string property)
        {
            if (property == nameof(WebView.Source) && VirtualView is WebView webView)
            {
                switch (webView.Source)
                {
                    case UrlWebViewSource url:
                        Navigate(url.Url, WebNavigationEvent.NewPage);
                        break;
                    case HtmlWebViewSource html:
                        Navigate("data:text/html," + Uri.EscapeDataString(html.Html ?? string.Empty), WebNavigationEvent.NewPage);
                        break;
                }
            }
        }

        public override void Invoke(string command, object args = null)
        {
            switch (command)
            {
                // No script engine runs here, so a script gives no value.
                case nameof(IWebView.EvaluateJavaScriptAsync):
                    ((EvaluateJavaScriptAsyncRequest)args).TrySetResult(null);
                    break;
                case nameof(IWebView.GoBack) when _current > 0:
                    Navigate(_history[_current - 1], WebNavigationEvent.Back);
                    break;
                case nameof(IWebView.GoForward) when _current < _history.Count - 1:
                    Navigate(_history[_current + 1], WebNavigationEvent.Forward);
                    break;
                case nameof(IWebView.Reload) when Address != null:
                    Navigate(Address, WebNavigationEvent.Refresh);
                    break;
            }
        }

        /// <summary>
        /// A link in the page is clicked: the click is a tap on the control, then the navigation.
        /// </summary>
        public void FollowLink(string url)
        {
            Native.RaiseTapped(new Microsoft.UI.Xaml.Input.TappedRoutedEventArgs());
            Navigate(url, WebNavigationEvent.NewPage);
        }

        /// <summary>
        /// A link that opens a new window is clicked. Unless the app handles the request, the
        /// browser would open the page in a window of its own.
        /// </summary>
        public void FollowLinkToNewWindow(string url)
        {
            Native.RaiseTapped(new Microsoft.UI.Xaml.Input.TappedRoutedEventArgs());
            var args = new CoreWebView2NewWindowRequestedEventArgs(url);
            Native.CoreWebView2.RaiseNewWindowRequested(args);
            if (!args.Handled)
            {
                _show($"[web view] {url} opens in a browser window of its own");
            }
        }

        /// <summary>
        /// The app hears of the navigation first, through the MAUI web view and the native control;
        /// either may cancel it.
        /// </summary>
        private async void Navigate(string url, WebNavigationEvent navigationEvent)
        {
            await Task.Yield();
            var webView = (IWebView)VirtualView;
            if (webView == null)
            {
                return;
            }

            var starting = new CoreWebView2NavigationStartingEventArgs(url) { Cancel = webView.Navigating(navigationEvent, url) };
            Native.RaiseNavigationStarting(starting);
            if (starting.Cancel)
            {
                return;
            }

            State = "loading";
            var loaded = await LoadAsync(url);

            if (navigationEvent == WebNavigationEvent.NewPage)
            {
                _history.RemoveRange(_current + 1, _history.Count - _current - 1);
                _history.Add(url);
                _current = _history.Count - 1;
            }
            else if (navigationEvent != WebNavigationEvent.Refresh)
            {
                _current = _history.IndexOf(url);
            }

            Native.CanGoBack = _current > 0;
            Native.RaiseNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs());
            webView.CanGoBack = _current > 0;
            webView.CanGoForward = _current < _history.Count - 1;
            webView.Navigated(navigationEvent, url, loaded ? WebNavigationResult.Success : WebNavigationResult.Failure);
        }

        private async Task<bool> LoadAsync(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                State = "failed: not an address";
                return false;
            }

            if (uri.Scheme == "data" || uri.Scheme == "about")
            {
                State = "loaded";
                return true;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                State = $"failed: the {uri.Scheme} scheme is not loaded here";
                return false;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                var cookieManager = Native.CoreWebView2.CookieManager;
                var cookies = string.Join("; ", (await cookieManager.GetCookiesAsync(url)).Select(c => $"{c.Name}={c.Value}"));
                if (cookies.Length > 0)
                {
                    request.Headers.Add("Cookie", cookies);
                }

                using var response = await Http.SendAsync(request);
                // The cookies the page sets are kept, as the browser keeps them.
                var setCookies = new CookieContainer();
                foreach (var header in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : Enumerable.Empty<string>())
                {
                    setCookies.SetCookies(uri, header);
                }
                foreach (Cookie cookie in setCookies.GetAllCookies())
                {
                    cookieManager.AddOrUpdateCookie(cookieManager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path));
                }

                var body = await response.Content.ReadAsStringAsync();
                var title = Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                State = $"loaded, HTTP {(int)response.StatusCode}" + (title.Success ? $", title \"{WebUtility.HtmlDecode(title.Groups[1].Value.Trim())}\"" : string.Empty);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                State = "failed: " + ex.Message;
                return false;
            }
        }
    }
}

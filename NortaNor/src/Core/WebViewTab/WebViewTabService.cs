using System.Net;
using ApplicationCommon.InternalApi.IxtaTra;
using ApplicationCommon.Localization;
using CommunityToolkit.Maui.Storage;
using NLog;

namespace NortaNor.Core.WebViewTab
{
    /// <summary>
    /// Keeps the main page's web view tabs: opens, selects and closes them, opens a tab for a
    /// page's new-window request and hands the portal's action links (downloads, the browser) on
    /// instead of navigating to them.
    /// </summary>
    public class WebViewTabService
    {
        private readonly ICustomStringLocalizer _customStringLocalizer;
        private readonly ILogger _logger;
        private readonly FilesDownloadManager _filesDownloadManager;
        private readonly CookieContainer _sharedCookieContainer = new CookieContainer();
        private readonly List<WebViewTabItem> _webViewTabs = new List<WebViewTabItem>();
        private Layout _tabsStrip;
        private Layout _webViewsArea;
        private WebViewTabItem _selectedWebViewTab;

        public WebViewTabService(ICustomStringLocalizer customStringLocalizer, IxtaTraInternalApiClient ixtaTraInternalApiClient, ILogger logger, IFileSaver fileSaver)
        {
            _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _filesDownloadManager = new FilesDownloadManager(customStringLocalizer, ixtaTraInternalApiClient, logger, fileSaver);
        }

        public IReadOnlyList<WebViewTabItem> WebViewTabs => _webViewTabs;

        /// <summary>
        /// The page's tab strip and web view area; tabs of an earlier page are dropped.
        /// </summary>
        public void Attach(Layout tabsStrip, Layout webViewsArea)
        {
            _webViewTabs.Clear();
            _selectedWebViewTab = null;
            _tabsStrip = tabsStrip;
            _webViewsArea = webViewsArea;
        }

        public WebViewTabItem OpenTab(Uri uri, bool openedFromNewWindow = false)
        {
            var customWebView = new CustomWebView { Source = uri, IsVisible = false };
            var webViewTab = new WebViewTabItem(_customStringLocalizer)
            {
                OpenedFromNewWindow = openedFromNewWindow,
                PreviousSelectedTabId = _selectedWebViewTab?.Id
            };
            webViewTab.InitializeWebViewTab(new WebTabProperties
            {
                CustomWebView = customWebView,
                CurrentUri = uri,
                SharedCookieContainer = _sharedCookieContainer,
                OnWebViewTabClicked = SelectTab,
                OnCloseWebViewButtonClicked = CloseTab
            });

            customWebView.Navigating += (sender, e) => e.Cancel = HandleActionLink(e.Url);
            customWebView.Navigated += async (sender, e) =>
            {
                if (e.Result == WebNavigationResult.Success)
                {
                    webViewTab.CurrentUri = new Uri(e.Url);
                    webViewTab.HasNavigated = true;
                    await KeepCookies(customWebView, e.Url);
                }
            };
            customWebView.NewWindowRequested += (sender, url) =>
            {
                if (!HandleActionLink(url))
                {
                    OpenTab(new Uri(url), true);
                }
            };

            _webViewTabs.Add(webViewTab);
            _tabsStrip.Add(webViewTab.WebViewTabContainer);
            _webViewsArea.Add(customWebView);

            _selectedWebViewTab?.Unselect();
            _selectedWebViewTab = webViewTab;
            webViewTab.SelectAndShow();
            ShowCloseButtons();
            return webViewTab;
        }

        public void SelectTab(Guid id)
        {
            var webViewTab = _webViewTabs.FirstOrDefault(tab => tab.Id == id);
            if (webViewTab == null || webViewTab == _selectedWebViewTab)
            {
                return;
            }

            _selectedWebViewTab?.Unselect();
            _selectedWebViewTab = webViewTab;
            webViewTab.Select();
        }

        /// <summary>
        /// A closed selected tab hands the selection back to the tab it was opened from, else to
        /// the last tab. The last remaining tab cannot be closed.
        /// </summary>
        public void CloseTab(Guid id)
        {
            var webViewTab = _webViewTabs.FirstOrDefault(tab => tab.Id == id);
            if (webViewTab == null || _webViewTabs.Count == 1)
            {
                return;
            }

            _webViewTabs.Remove(webViewTab);
            _tabsStrip.Remove(webViewTab.WebViewTabContainer);
            _webViewsArea.Remove(webViewTab.CustomWebView);

            if (webViewTab == _selectedWebViewTab)
            {
                _selectedWebViewTab = null;
                SelectTab((_webViewTabs.FirstOrDefault(tab => tab.Id == webViewTab.PreviousSelectedTabId) ?? _webViewTabs.Last()).Id);
            }
            ShowCloseButtons();
        }

        public WebViewTabItem SelectedWebView()
        {
            return _selectedWebViewTab;
        }

        /// <summary>
        /// The portal reads its theme from the page's root element; web views without a native
        /// view have no page to set it on yet.
        /// </summary>
        public async Task SetHotelOnlineDarkTheme(bool isDarkTheme)
        {
            foreach (var webViewTab in _webViewTabs.Where(tab => tab.CustomWebView.Handler != null))
            {
                await webViewTab.CustomWebView.EvaluateJavaScriptAsync(
                    $"document.documentElement.setAttribute('data-theme', '{(isDarkTheme ? "dark" : "light")}')");
            }
        }

        /// <summary>
        /// The page's cookies go with the PDFs that the printer service fetches from the portal.
        /// </summary>
        private static async Task KeepCookies(CustomWebView customWebView, string url)
        {
            if (customWebView.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 { CoreWebView2: not null } nativeWebView)
            {
                var cookies = await nativeWebView.CoreWebView2.CookieManager.GetCookiesAsync(url);
                MauiProgram.WindowsCookies.RemoveAll(kept => cookies.Any(cookie => cookie.Name == kept.Name && cookie.Domain == kept.Domain && cookie.Path == kept.Path));
                MauiProgram.WindowsCookies.AddRange(cookies);
            }
        }

        private void ShowCloseButtons()
        {
            foreach (var webViewTab in _webViewTabs)
            {
                if (_webViewTabs.Count == 1)
                    webViewTab.HideCloseButton();
                else
                    webViewTab.ShowCloseButton();
            }
        }

        /// <summary>
        /// True when the link is one of the portal's actions and was handed on; an address with
        /// no second dot-separated segment is an ordinary link.
        /// </summary>
        private bool HandleActionLink(string url)
        {
            NavigatingUrlHelper navigatingUrlHelper;
            try
            {
                navigatingUrlHelper = new NavigatingUrlHelper(url);
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
            catch (ArgumentException ex)
            {
                _logger.Error(ex, url);
                return true;
            }

            navigatingUrlHelper.Parameters.TryGetValue(ParameterName.Url, out var actionUrl);
            navigatingUrlHelper.Parameters.TryGetValue(ParameterName.DownloadedFileName, out var fileName);
            switch (navigatingUrlHelper.UrlAction)
            {
                case UrlAction.DownloadFile:
                    _ = _filesDownloadManager.DownloadFileFromBase64Async(actionUrl, fileName);
                    return true;
                case UrlAction.DownloadReportSheme:
                    _ = _filesDownloadManager.DownloadSchemeFileAsync(actionUrl, fileName);
                    return true;
                case UrlAction.OpenBrowser:
                    _ = Launcher.OpenAsync(actionUrl);
                    return true;
                default:
                    return false;
            }
        }
    }
}

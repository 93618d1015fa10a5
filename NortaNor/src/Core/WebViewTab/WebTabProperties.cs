/*
 * Groups what a web view tab needs at setup: its web view, starting address, shared cookies and
 * two callbacks taking a tab's Guid.
 */
using System;
using System.Net;
using Microsoft.Web.WebView2.Core;

namespace NortaNor.Core.WebViewTab
{
    public class WebTabProperties
    {
        public CustomWebView CustomWebView { get; set; }
        public Uri? CurrentUri { get; set; }
        public CookieContainer SharedCookieContainer { get; set; }
        public Action<Guid> OnWebViewTabClicked { get; set; }
        public Action<Guid> OnCloseWebViewButtonClicked { get; set; }
    }
}

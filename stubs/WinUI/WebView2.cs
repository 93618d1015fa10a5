// Stands in for WinUI 3's Microsoft.UI.Xaml.Controls.WebView2, the native control behind a MAUI
// WebView on Windows (Windows only). Only the members the app's files use; the headless host
// plays the browser engine and raises its navigation events.
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2 : UIElement
    {
        public bool CanGoBack { get; internal set; }

        public CoreWebView2 CoreWebView2 { get; internal set; }

        public event TypedEventHandler<WebView2, CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView2, CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // raised by page scripts, which the headless host does not run
        public event TypedEventHandler<WebView2, CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning restore CS0067

        internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs args) => NavigationStarting?.Invoke(this, args);

        internal void RaiseNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args) => NavigationCompleted?.Invoke(this, args);
    }
}

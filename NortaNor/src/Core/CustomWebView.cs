/*
 * Wraps a MAUI WebView and, once its WinUI WebView2 handler exists, hooks native events and
 * re-raises them as this class's events: web messages as OnMessage, download starts as
 * DownloadStarting, and new-window requests for non-file URIs as NewWindowRequested. CoreWebView2
 * is often not ready when the handler changes, so the download and new-window subscriptions are
 * retried from navigation starts and taps. Each navigation start also reapplies WebView2 settings,
 * and the first one writes a culture cookie for the page's host.
 */
using Microsoft.Web.WebView2.Core;

namespace NortaNor.Core;
public class CustomWebView : WebView
{ 
    /// <summary>
    /// Raised with the requested URI string when the page asks for a new window to a non-file URI;
    /// WebView2's own window is then suppressed.
    /// </summary>
    public event NewWindowRequestedEventHandler NewWindowRequested; 
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

    /// <summary>
    /// Set after the first navigation start, so the culture cookie is written only once per control
    /// instance.
    /// </summary>
    private bool firstRequested = false;
    /// <summary>
    /// Guards the DownloadStarting hook, which three paths try to attach, so the native event is
    /// attached once and each download raises DownloadStarting once.
    /// </summary>
    private bool downloadStartingSubscribed;
    public delegate void NewWindowRequestedEventHandler(object sender, string e); 
    public delegate void onMessageEvent(string msg); 
    public event onMessageEvent OnMessage;

    public CustomWebView()
    {
       

    }

    protected override void OnHandlerChanged()
    {

        base.OnHandlerChanged();
        // The cast is non-null only where the platform view is the WinUI WebView2; on any other
        // platform no native events are attached.
        var nativeWebView = this.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
        if (nativeWebView != null)
        {
            nativeWebView.Tapped += WebView_Tapped;
            nativeWebView.NavigationStarting += WebView_NavigationStarting;
            nativeWebView.NavigationCompleted += WebView_NavigationCompleted;
            nativeWebView.WebMessageReceived += WebView_WebMessageReceived;
            // CoreWebView2 is often still null at this point, in which case this does nothing and
            // a later navigation start or tap attaches it.
            SubscribeDownloadStarting(nativeWebView);

        }
    }
    private void WebView_WebMessageReceived(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        OnMessage?.Invoke(args.TryGetWebMessageAsString());
    }
    private void WebView_NavigationCompleted(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
      
    }

    private void WebView_NavigationStarting(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        SubscribeDownloadStarting(sender);

        // Once the view has a history entry to go back to, the new navigation is cancelled, so the
        // view stays on the page it shows.
        if (sender.CanGoBack)
        {
            args.Cancel = true;
        }

        // Reapplied on every navigation start, keeping the built-in error page, status bar and
        // general autofill off.
        sender.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        sender.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
        sender.CoreWebView2.Settings.IsStatusBarEnabled = false;


        // Example: culture de-DE gives the cookie value c=de|uic=de, the ASP.NET Core culture
        // cookie format, set for the host of the first navigated URI so requests to that host
        // carry it.
        if (!this.firstRequested)
        {
            Uri sourceUri = new Uri(args.Uri);
            string host = sourceUri.Host;
            var culture = MauiProgram.GetProgramCulture();
            var manager = sender.CoreWebView2.CookieManager;
            var cookie = manager.CreateCookie(".AspNetCore.Culture", "c=" + culture.TwoLetterISOLanguageName + "|uic=" + culture.TwoLetterISOLanguageName, host, null);
            manager.AddOrUpdateCookie(cookie);

            firstRequested = true;
        }

    }

    private void SubscribeDownloadStarting(Microsoft.UI.Xaml.Controls.WebView2 webView)
    {
        // Returns without setting the flag when CoreWebView2 is not ready, so a later caller can
        // still subscribe.
        if (this.downloadStartingSubscribed || webView?.CoreWebView2 == null)
        {
            return;
        }

        webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
        this.downloadStartingSubscribed = true;
    }

    private void CoreWebView2_DownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs args)
    {
        this.DownloadStarting?.Invoke(this, args);
    }

    private void CoreWebView2_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        Uri targetUri = new Uri(args.Uri);
        // File URIs are left unhandled so WebView2 applies its default new-window behaviour; every
        // other URI goes to NewWindowRequested, and Handled stops WebView2 from opening a window
        // itself.
        if (targetUri.IsFile)
        {
            args.Handled = false;
            return;
        }
        this.OnNewWindowRequested(args.Uri);
        args.Handled = true;
    }

    /// <summary>
    /// Virtual so a subclass can intercept new-window URIs before raising the event, or instead of
    /// it.
    /// </summary>
    protected virtual void OnNewWindowRequested(string e)
    {
        NewWindowRequested?.Invoke(this, e);
    }


    private void WebView_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Microsoft.UI.Xaml.Controls.WebView2 wv = sender as Microsoft.UI.Xaml.Controls.WebView2;
        // A tap before the core web view is ready subscribes nothing; a later tap does.
        if (wv?.CoreWebView2 == null)
        {
            return;
        }
        // Removing first keeps repeated taps from attaching the handler more than once.
        wv.CoreWebView2.NewWindowRequested -= this.CoreWebView2_NewWindowRequested;
        wv.CoreWebView2.NewWindowRequested += this.CoreWebView2_NewWindowRequested;
        this.SubscribeDownloadStarting(wv);
    }

    private void CoreWebView2_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {

    }
}

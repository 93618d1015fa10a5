using ApplicationCommon.Localization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Web.WebView2.Core;
using System;
using NortaNor.Helpers;
using ApplicationCommon.Translations;

namespace NortaNor.Core.WebViewTab;

/// <summary>
/// A single tab: a header Border holding a title button and a close button, plus the WebView it
/// shows.
/// </summary>
public class WebViewTabItem
{

    public Border WebViewTabContainer { get; set; }
    public CustomWebView CustomWebView { get; set; }
    public Uri CurrentUri { get; set; }
    public Uri? PendingUri { get; set; }
    public bool IsShowingErrorPage { get; set; } = false;
    public bool HasNavigated { get; set; } = false;
    public bool ShowInitialLoader { get; set; } = false;
    public bool OpenedFromNewWindow { get; set; } = false;
    public bool IsDownloadInProgress { get; set; } = false;
    public bool DownloadCloseRequested { get; set; } = false;
    public Guid? PreviousSelectedTabId { get; set; }

    private readonly ICustomStringLocalizer _customStringLocalizer;
    public Guid Id { get; set; }
    private bool _isSelected;

    public WebViewTabItem(
        ICustomStringLocalizer customStringLocalizer)
    {
        _customStringLocalizer = customStringLocalizer ?? throw new ArgumentNullException(nameof(customStringLocalizer));
        Id = Guid.NewGuid();
    }

    public void TestError()
    {
        CustomWebView.Source = new Uri("https://www.tesfeersterror.com");
    }
    /// <summary>
    /// Builds the header hidden and transparent; SelectAndShow makes it visible. Both callbacks in
    /// properties must be set before a click.
    /// </summary>
    public void InitializeWebViewTab(WebTabProperties properties)
    {
        CustomWebView = properties.CustomWebView ?? throw new ArgumentNullException(nameof(properties.CustomWebView));
        CurrentUri = properties.CurrentUri ?? throw new ArgumentNullException(nameof(properties.CurrentUri));
        // The cookie container is shared only when the handler is an HttpClientHandler; otherwise
        // it is ignored.
        var handler = CustomWebView.Handler as System.Net.Http.HttpClientHandler;
        if (handler != null)
        {
            handler.CookieContainer = properties.SharedCookieContainer;
        }



        // The header starts hidden with opacity 0 so it can fade in later.
        WebViewTabContainer = new Border
        {
            StyleId = $"webViewTab{Id}",
            StrokeShape = new RoundRectangle
            {
                CornerRadius = new CornerRadius(10, 10, 0, 0)
            },
            StrokeThickness = 0,
            Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(0),
            BackgroundColor = Colors.White,
            IsVisible = false,
            Opacity = 0
        };
        // prepare WebWievTab
        StackLayout body = new StackLayout
        {
            Orientation = StackOrientation.Horizontal
        };

        Button WebWievTab = new Button
        {
            StyleId = $"webWievTab{Id}",
            Text = _customStringLocalizer.GetString(Translations.NewTab, false),
            BorderWidth = 0,
            Padding = new Thickness(10, -4, 10, 0),
            BackgroundColor = Colors.Transparent,
            HeightRequest = 40,
            IsVisible = true,
            TextColor = Color.FromArgb("#191919")
        };
        WebWievTab.Clicked += (s, e) =>
        {
            properties.OnWebViewTabClicked.Invoke(Id);
        };

        // A middle click on the title, the close button or the whole header closes the tab, the
        // same as the close button.
        Action OnCloseWebViewButtonClickedAction = () =>
        {
          properties.OnCloseWebViewButtonClicked.Invoke(Id);
        };
        ButtonHover.AttachMiddleClick(WebWievTab, OnCloseWebViewButtonClickedAction);

        Button CloseWebViewTab = new Button
        {
            StyleId = $"closeWebViewButton{Id}",
            BorderWidth = 0,
            Padding = new Thickness(5, -4, 6, 0),
            FontSize = 24,
            BackgroundColor = Colors.Transparent,
            HeightRequest = 40,
            IsVisible = true,
            Margin = new Thickness(-10, 0, 0, 0),
            CornerRadius = 0
        };
        CloseWebViewTab.Clicked += (s, e) =>
        {
            properties.OnCloseWebViewButtonClicked.Invoke(Id);
        };
        var iconHoverSource = new FontImageSource
        {
            Color = Color.FromArgb("#191919"),
            FontFamily = "FontAweasomeDesignIcons",
            Glyph = "\uf00d",
            Size = 16
        };
        CloseWebViewTab.ImageSource = iconHoverSource;
        ButtonHover.AttachTextOrIconHover(CloseWebViewTab, iconHoverSource.Color);
        ButtonHover.AttachMiddleClick(CloseWebViewTab, OnCloseWebViewButtonClickedAction);

        body.Children.Add(WebWievTab);
        // The close button must stay at index 1, because HideCloseButton and ShowCloseButton find
        // it by that position.
        body.Children.Add(CloseWebViewTab);
        WebViewTabContainer.Content = body;

        //prepare and attach click evnets
        ButtonHover.AttachMiddleClick(WebViewTabContainer, OnCloseWebViewButtonClickedAction);
        //just after creating of new WebViewTab, it call standard AttachHover with DarkGray and White hover colors
        //it is the standard coloured tab no selectable
        ButtonHover.AttachBackgroundHover
        (WebViewTabContainer
        , () => _isSelected ? Colors.White : Colors.DarkGray //uživatelem vybraný a nevybraný tab
        , () => _isSelected ? ButtonHover.TabHoverOnWhite : ButtonHover.TabHoverOnDarkGray //uživatelem vybraný a nevybraný tab
        );
    }

    //this method is called for show the new WebViewTab for user at first after his near clicking
    public async void SelectAndShow()
    {
        _isSelected = true;

        WebViewTabContainer.BackgroundColor = Colors.White;

        // The header is made visible before the fade, so the fade-in is seen.
        WebViewTabContainer.IsVisible = true;
        // This is async void, so callers do not wait for the 200 ms fade, and errors cannot be
        // caught by the caller.
        await WebViewTabContainer.FadeTo(1, 200);
        CustomWebView.IsVisible = true;
    }

    //callde from WebViewTabsService each time when item is selecting.
    //this method not use for showing because for showing there is the other more delicate method SelectAndShow
    public void Select()
    {
        // The hover colours read _isSelected, so it is set here together with the white background
        // to keep both in step.
        _isSelected = true;
        CustomWebView.IsVisible = true;
        WebViewTabContainer.BackgroundColor = Colors.White;
    }

    //called from WebViewTabsService each time when item is unselecting
    public void Unselect()
    {
        // Hides this tab's WebView so only the selected tab's page is visible; the header stays on
        // screen in dark gray.
        _isSelected = false;
        CustomWebView.IsVisible = false;
        WebViewTabContainer.BackgroundColor = Colors.DarkGray;
    }

    //metoda skryje tlačítko Zavřít ve wievTabu
    public void HideCloseButton()
    {
        // Depends on the layout built in InitializeWebViewTab; it throws if called before that
        // method.
        var button = ((WebViewTabContainer.Content as StackLayout).Children[1] as Button);
        button.IsVisible = false;
    }

    //metoda zobrazí tlačítko Zavřít ve wievTabu
    public void ShowCloseButton()
    {
        var button = ((WebViewTabContainer.Content as StackLayout).Children[1] as Button);
        button.IsVisible = true;
    }
}

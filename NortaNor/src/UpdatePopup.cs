/*
 * A modal page that asks whether to download the update. ShowAsync must run before any button is
 * pressed, because both buttons use the navigation it stores. The caller's showLoader and
 * hideLoader actions wrap the download, so the page underneath is covered only while
 * Updater.DownloadUpdate runs.
 */
using ApplicationCommon.Localization;
using NLog;
using NortaNor.Core.AppUpdate;

namespace NortaNor
{
    /// <summary>
    /// Offers a newer version of the program. The package is downloaded while the page below is
    /// covered by its loader, and installed when the program closes.
    /// </summary>
    public class UpdatePopup : ContentPage
    {
        private readonly ILogger _logger;
        private readonly Action _showLoader;
        private readonly Action _hideLoader;
        private INavigation _navigation;

        public UpdatePopup(ICustomStringLocalizer customStringLocalizer, ILogger logger, Action showLoader, Action hideLoader)
        {
            _logger = logger;
            _showLoader = showLoader;
            _hideLoader = hideLoader;

            var downloadButton = new Button { Text = "Pobierz" };
            downloadButton.Clicked += OnDownloadClicked;
            var cancelButton = new Button { Text = customStringLocalizer.GetString(ApplicationCommon.Translations.Translations._354_Anuluj) };
            // Cancel only closes the popup; nothing is downloaded.
            cancelButton.Clicked += async (s, e) => await _navigation.PopModalAsync();

            // Half-transparent black (alpha 0x80 of 0xFF) dims the page below the centred box.
            BackgroundColor = Color.FromArgb("#80000000");
            Content = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20),
                Spacing = 10,
                BackgroundColor = App.PrimaryColor,
                Children =
                {
                    new Label { Text = "Dostępna aktualizacja", FontAttributes = FontAttributes.Bold, FontSize = 20, HorizontalOptions = LayoutOptions.Center },
                    new Label { Text = "Dostępna jest nowa wersja programu. Zostanie zainstalowana przy zamknięciu programu.", HorizontalOptions = LayoutOptions.Center },
                    new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center, Children = { downloadButton, cancelButton } }
                }
            };
        }

        public async Task ShowAsync(INavigation navigation)
        {
            _navigation = navigation;
            await navigation.PushModalAsync(this);
        }

        private async void OnDownloadClicked(object sender, EventArgs e)
        {
            // The popup is closed before the loader is shown, so the loader covers the page below
            // rather than the popup.
            await _navigation.PopModalAsync();
            _showLoader();
            try
            {
                if (!await Updater.DownloadUpdate())
                {
                    _logger.Error("The update package could not be downloaded");
                }
            }
            finally
            {
                // Placed in finally so the loader is hidden even when the download throws; a false
                // result is only logged.
                _hideLoader();
            }
        }
    }
}

/*
 * Provides the main page's alerts, theme switching and confirmation pop-ups, working on top of a
 * tab service that owns the web views. LanguageNotStored shows a fixed alert through the UI
 * dispatcher. ShowPopUp pushes a modal page and reports the user's choice through a
 * TaskCompletionSource, which either button completes or, in cancel mode, a countdown. ToggleTheme
 * applies the stored theme choice to the app and passes the resulting dark flag to the web view
 * tab service.
 */
using ApplicationCommon.Translations;
using NLog;
using System.Runtime;

namespace NortaNor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        public static class Messages
        {
            /// <summary>
            /// Shows a translation-error alert saying the chosen language is missing from the
            /// database. The dispatched task is not awaited, so the caller returns before the alert
            /// appears or is closed.
            /// </summary>
            public static void LanguageNotStored(Page page)
            {
                Application.Current.Dispatcher.DispatchAsync(async () =>
                {
                    string title = "Błąd tłumaczeń";
                    string message = $"Brak wybranego języka w bazie danych";
                    await page.DisplayAlertAsync(title, message, "OK");
                });
            }
        }

        /// <summary>
        /// Runs TestError on the currently selected web view and logs any exception. It then
        /// rethrows with throw, which keeps the original stack trace.
        /// </summary>
        private async void TestError()
        {
            try
            {
                _webViewTabService.SelectedWebView().TestError();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Null means no committed choice, so ToggleTheme falls back to the system's requested
        /// theme. True or false is passed on as the dark flag itself.
        /// </summary>
        private bool? _committedDarkTheme;

        private async Task ToggleTheme()
        {
            App.ApplyMauiAppTheme(_committedDarkTheme);

            // Because == binds tighter than ??, this reads as committed ?? (RequestedTheme ==
            // Dark). With a null choice and a dark system theme it sends true. If
            // Application.Current is null, the comparison gives false.
            await _webViewTabService.SetHotelOnlineDarkTheme(
                _committedDarkTheme ?? Application.Current?.RequestedTheme == AppTheme.Dark
            );
        }

        /// <summary>
        /// Resolves to true on OK and false on Cancel. With showCancel, the modal also offers
        /// Cancel and a countdown, and if no button is pressed it closes itself and resolves to
        /// true. Without showCancel, only OK is shown and the task waits until it is pressed.
        /// </summary>
        public async Task<bool> ShowPopUp(string title, string message, bool showCancel)
        {
            var tcs = new TaskCompletionSource<bool>();

            // The cancel button is created in both modes but is only added to the layout when
            // showCancel is true.
            var cancelButton = new Button { Text = _customStringLocalizer.GetString(Translations._354_Anuluj) };
            var okButton = new Button { Text = "OK" };

            Label countdownLabel = null;
            // Set by either button or by the timeout, whichever comes first, so the modal is
            // closed only once.
            bool userResponded = false;
            ContentPage popUp = null;

            if (showCancel)
            {
                //wyswietla informacje, ze zmiana zostanie zatwierdzona automatycznie
                countdownLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center // Ensures the text remains in the middle
                };

                popUp = new ContentPage
                {
                    BackgroundColor = Color.FromArgb("#80000000"), // Semi-transparent
                    Content = new ScrollView
                    {
                        Content = new VerticalStackLayout
                        {
                            VerticalOptions = LayoutOptions.Center, // Center vertically
                            HorizontalOptions = LayoutOptions.Center, // Center horizontally
                            Padding = new Thickness(20),
                            Spacing = 10,
                            WidthRequest = 600, // Set the width of the VerticalStackLayout
                            BackgroundColor = App.PrimaryColor,
                            Children =
                            {
                                new Label { Text = title, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, FontSize = 30 },
                                new Label { Text = message, HorizontalOptions = LayoutOptions.Center, FontSize = 20 },
                                countdownLabel,
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions = LayoutOptions.Center,
                                    Spacing = 10,
                                    Children = { okButton, cancelButton }
                                }                        
                            }
                        }
                    }
                };
            }
            else
            {
                popUp = new ContentPage
                {
                    Content = new VerticalStackLayout
                    {
                        Padding = new Thickness(20),
                        Spacing = 10,
                        Children =
                        {
                            new Label { Text = title, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, FontSize = 15 },
                            new Label { Text = message, HorizontalOptions = LayoutOptions.Center, FontSize = 12 },
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.Center,
                                Spacing = 10,
                                Children = { okButton }
                            }
                        }
                    }
                };
            }

            // Both commands complete the task before popping the modal and do not await the pop,
            // so the awaiting caller may resume while the page is still closing.
            okButton.Command = new Command(() =>
            {
                if (userResponded)
                    return;
                userResponded = true;
                tcs.SetResult(true); // Confirmed

                Navigation.PopModalAsync();
            });

            cancelButton.Command = new Command(() =>
            {
                if (userResponded)
                    return;
                userResponded = true;
                tcs.SetResult(false); // Cancelled

                Navigation.PopModalAsync();
            });

            // Awaited so the modal is on screen before the countdown starts.
            await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PushModalAsync(popUp));

            // The loop runs for i = 10 down to 0, which is eleven passes of about one second each.
            // Automatic confirmation therefore comes after roughly eleven seconds unless a button
            // press ends the loop early.
            if (showCancel)
            {
                //odliczanie do reakcji
                for (int i = 10; i >= 0; i--)
                {
                    if (userResponded)
                        break;

                    // The loop variable is shared by all iterations, but the main-thread update is
                    // awaited, so the label shows the current i before the loop decrements it.
                    await MainThread.InvokeOnMainThreadAsync(() => countdownLabel.Text = _customStringLocalizer.GetString(Translations._2649_Zmiana_zostanie_zatwierdzona_za_X_sekund, i));
                    await Task.Delay(1000);
                }

                if (!userResponded)
                {
                    //natychmiast wyłącza pop-up
                    // Checked again on the main thread, where the buttons run, so a press just
                    // before the timeout does not close the modal a second time.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        if (userResponded)
                            return;
                        userResponded = true;
                        await Navigation.PopModalAsync();
                    });
                    // Uses TrySetResult rather than SetResult because a button may already have
                    // set the result when the main-thread check returned early. A timeout counts
                    // as confirmation.
                    tcs.TrySetResult(true);
                }
            }

            // Completes only once OK, Cancel or the timeout has set the result.
            return await tcs.Task;
        }
    }
}

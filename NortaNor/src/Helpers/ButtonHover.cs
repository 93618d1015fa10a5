namespace NortaNor.Helpers
{
    /// <summary>
    /// Pointer helpers for the tab headers: hover colours and closing with the middle mouse
    /// button.
    /// </summary>
    public static class ButtonHover
    {
        public static Color TabHoverOnWhite { get; } = Color.FromArgb("#E6E6E6");
        public static Color TabHoverOnDarkGray { get; } = Color.FromArgb("#BDBDBD");
        public static Color TextOrIconHover { get; } = Color.FromArgb("#E50914");

        /// <summary>
        /// The colours are asked for on every change, so they follow the element's current state.
        /// </summary>
        public static void AttachBackgroundHover(View element, Func<Color> normalColor, Func<Color> hoverColor)
        {
            var pointer = new PointerGestureRecognizer();
            pointer.PointerEntered += (s, e) => element.BackgroundColor = hoverColor();
            pointer.PointerExited += (s, e) => element.BackgroundColor = normalColor();
            element.GestureRecognizers.Add(pointer);
        }

        public static void AttachTextOrIconHover(Button button, Color normalColor)
        {
            var pointer = new PointerGestureRecognizer();
            pointer.PointerEntered += (s, e) => SetTextOrIconColor(button, TextOrIconHover);
            pointer.PointerExited += (s, e) => SetTextOrIconColor(button, normalColor);
            button.GestureRecognizers.Add(pointer);
        }

        /// <summary>
        /// Only the platform tells the middle button apart; MAUI's own pointer events know the
        /// primary and secondary buttons alone.
        /// </summary>
        public static void AttachMiddleClick(View element, Action action)
        {
            var pointer = new PointerGestureRecognizer();
            pointer.PointerReleased += (s, e) =>
            {
#if WINDOWS
                if (e.PlatformArgs?.PointerRoutedEventArgs.GetCurrentPoint(null).Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.MiddleButtonReleased)
                    action();
#endif
            };
            element.GestureRecognizers.Add(pointer);
        }

        private static void SetTextOrIconColor(Button button, Color color)
        {
            button.TextColor = color;
            if (button.ImageSource is FontImageSource fontImageSource)
            {
                fontImageSource.Color = color;
            }
        }
    }
}

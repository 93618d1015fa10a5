// Stands in for WinUI 3's Microsoft.UI.Xaml.UIElement and the input event types the app names
// (Windows only). Only the members the app's files use; the native views the headless host gives
// its pages and web views are of these types, and the host raises their input events.
using Windows.System;

namespace Microsoft.UI.Xaml
{
    public class UIElement
    {
        public event Input.KeyEventHandler PreviewKeyDown;
        public event Input.TappedEventHandler Tapped;

        internal void RaisePreviewKeyDown(Input.KeyRoutedEventArgs e) => PreviewKeyDown?.Invoke(this, e);

        internal void RaiseTapped(Input.TappedRoutedEventArgs e) => Tapped?.Invoke(this, e);
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);

    public class KeyRoutedEventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key) => Key = key;

        public VirtualKey Key { get; }
    }

    public class TappedRoutedEventArgs
    {
    }
}

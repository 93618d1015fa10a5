// Part of the headless host, the stand-in for the Windows platform: what the window would show,
// written as text. Each control a user can act on gets a number for the typed commands.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace HeadlessHost
{
    internal sealed class Screen
    {
        private readonly StringBuilder _text = new StringBuilder();

        /// <summary>
        /// The controls a user can act on, numbered from 1 in the order they are written.
        /// </summary>
        public List<object> Targets { get; } = new List<object>();

        public string Text => _text.ToString();

        public static Screen Of(Window window, AlertArguments alert)
        {
            var screen = new Screen();
            var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
            screen._text.AppendLine($"== {PageName(page)} (theme {Application.Current?.RequestedTheme}) ==");
            screen.Write(page, 1);
            if (alert != null)
            {
                screen._text.AppendLine($"== alert: {alert.Title} ==");
                screen._text.AppendLine("  " + alert.Message);
                screen.Target(alert.Accept, 1, "Button \"" + alert.Accept + "\"");
                screen.Target(alert.Cancel, 1, "Button \"" + alert.Cancel + "\"");
            }

            return screen;
        }

        private static string PageName(Page page)
        {
            return page is NavigationPage navigationPage ? PageName(navigationPage.CurrentPage) : page?.GetType().Name;
        }

        private void Line(int depth, string text) => _text.Append(' ', depth * 2).AppendLine(text);

        private void Target(object target, int depth, string text)
        {
            if (target == null)
            {
                return;
            }

            Targets.Add(target);
            Line(depth, $"[{Targets.Count}] {text}");
        }

        private void Write(Element element, int depth)
        {
            if (element is VisualElement visual && (!visual.IsVisible || visual.Opacity == 0))
            {
                return;
            }

            var disabled = element is VisualElement { IsEnabled: false } ? " (disabled)" : string.Empty;
            switch (element)
            {
                // The navigation bar is not written, so neither its back button nor the page's
                // ToolbarItems appear, though MAUI on Windows shows them.
                case NavigationPage navigationPage:
                    Write(navigationPage.CurrentPage, depth);
                    return;
                case WebView webView:
                    var native = webView.Handler as HeadlessWebViewHandler;
                    Target(webView, depth, $"Web view {native?.Address ?? "(no address)"} ({native?.State ?? "not shown"})");
                    return;
                case Entry entry:
                    var text = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    Target(entry, depth, $"Entry \"{text}\" ({entry.Placeholder}){disabled}");
                    return;
                case Editor editor:
                    Target(editor, depth, $"Editor \"{editor.Text}\" ({editor.Placeholder}){disabled}");
                    return;
                case Button button:
                    Target(button, depth, $"Button {ButtonText(button.Text, button.ImageSource)}{disabled}");
                    return;
                case ImageButton imageButton:
                    Target(imageButton, depth, $"Button {ButtonText(null, imageButton.Source)}{disabled}");
                    return;
                case Picker picker:
                    Target(picker, depth, $"Picker \"{(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : string.Empty)}\" ({picker.Title}) of: {string.Join(" | ", picker.Items)}{disabled}");
                    return;
                case CheckBox checkBox:
                    Target(checkBox, depth, $"CheckBox {(checkBox.IsChecked ? "[x]" : "[ ]")}{disabled}");
                    return;
                case Switch toggle:
                    Target(toggle, depth, $"Switch {(toggle.IsToggled ? "on" : "off")}{disabled}");
                    return;
                case Label label:
                    var labelText = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (!string.IsNullOrEmpty(labelText))
                    {
                        Line(depth, $"Label \"{labelText}\"");
                    }

                    return;
                case Image image:
                    if (image.Source != null)
                    {
                        Line(depth, $"Image {SourceText(image.Source)}");
                    }

                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Line(depth, "Busy indicator (running)");
                    }

                    return;
                case ProgressBar progressBar:
                    Line(depth, $"Progress {progressBar.Progress:P0}");
                    return;
                case ItemsView itemsView:
                    // An ItemsView with no items writes nothing here, while a MAUI CollectionView
                    // shows its EmptyView; its Header and Footer are not written either.
                    WriteItems(itemsView.ItemsSource, itemsView.ItemTemplate, itemsView, depth);
                    return;
                case ListView listView:
                    WriteItems(listView.ItemsSource, listView.ItemTemplate, listView, depth);
                    return;
            }

            if (element is Page page && !string.IsNullOrEmpty(page.Title))
            {
                Line(depth, $"Title \"{page.Title}\"");
            }

            var children = ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
            if (element is Grid)
            {
                children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c)).ToList();
            }

            foreach (var child in children)
            {
                Write(child, depth);
            }
        }

        /// <summary>
        /// A list shows each item through its template, as the platform's list control does.
        /// </summary>
        private void WriteItems(IEnumerable items, DataTemplate template, Element list, int depth)
        {
            foreach (var item in items ?? Enumerable.Empty<object>())
            {
                var itemTemplate = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
                var content = itemTemplate?.CreateContent();
                // A TextCell or ImageCell is an Element too, so it goes on to Write, which writes
                // none of its text, whereas a MAUI ListView shows that text.
                if (content is ViewCell cell)
                {
                    content = cell.View;
                }

                if (content is Element view)
                {
                    view.BindingContext = item;
                    Write(view, depth);
                }
                else
                {
                    Line(depth, $"Item \"{item}\"");
                }
            }
        }

        private static string ButtonText(string text, ImageSource image)
        {
            // A button with both text and an image writes only its text, while a MAUI Button shows
            // both.
            return !string.IsNullOrEmpty(text) ? $"\"{text}\"" : $"({SourceText(image)})";
        }

        private static string SourceText(ImageSource source)
        {
            return source switch
            {
                FileImageSource file => file.File,
                UriImageSource uri => uri.Uri?.ToString(),
                FontImageSource font => "icon " + string.Join(" ", (font.Glyph ?? string.Empty).Select(c => $"U+{(int)c:X4}")),
                null => "no image",
                _ => source.GetType().Name
            };
        }
    }
}

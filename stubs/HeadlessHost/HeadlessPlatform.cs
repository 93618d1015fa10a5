// The headless host: the stand-in for the Windows platform (WinUI) that runs the MAUI app here,
// where there is no MAUI workload and no screen. It supplies what the platform would: the UI
// thread and dispatcher, the app's MauiContext with an animation manager, the Essentials the app
// calls, native views for pages and web views, and alerts. It writes the window's visible controls
// as text and takes typed input. It plays the platform and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Windows.System;

namespace HeadlessHost
{
    public sealed class HeadlessPlatform : IDisposable
    {
        public const string Help =
            "commands: show | type <n> <text> | click <n> | pick <n> <item> | enter | go [<n>] <url> | newwindow [<n>] <url> | wait <seconds> | quit\n" +
            "<n> is a control's number on the screen, or its text, placeholder or name.";

        private readonly UiThread _ui;
        private readonly Essentials _essentials;
        private readonly TextWriter _output;
        private readonly List<Exception> _unhandledExceptions = new List<Exception>();
        private readonly List<string> _alerts = new List<string>();
        private IMauiContext _windowContext;
        private UiTicker _ticker;
        private AlertArguments _pendingAlert;
        private Entry _focusedEntry;
        private List<object> _targets = new List<object>();

        private HeadlessPlatform(TextWriter output)
        {
            _output = output ?? TextWriter.Null;
            _ui = new UiThread(OnUnhandledException);
            _essentials = new Essentials(Show);
        }

        public MauiApp MauiApp { get; private set; }
        public Application Application { get; private set; }
        public Window Window { get; private set; }
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Title and message of every alert shown, in order.
        /// </summary>
        public IReadOnlyList<string> Alerts => _alerts;

        /// <summary>
        /// The addresses the app asked the platform's browser to open.
        /// </summary>
        public IReadOnlyList<Uri> OpenedInBrowser => _essentials.Opened;

        /// <summary>
        /// Exceptions that reached the UI thread's loop; on Windows they would end the program.
        /// </summary>
        public IReadOnlyList<Exception> UnhandledExceptions => _unhandledExceptions;

        /// <summary>
        /// Starts the app: on a new UI thread, the platform's services are set up, the app is built
        /// with createMauiApp and its window is opened. Alerts and other platform output go to
        /// output. One platform at a time per process: MAUI keeps the current app and dispatcher in
        /// static fields.
        /// </summary>
        public static HeadlessPlatform Start(Func<MauiApp> createMauiApp, TextWriter output = null)
        {
            var platform = new HeadlessPlatform(output);
            platform._ui.Invoke(() => platform.Open(createMauiApp));
            platform.WaitForIdle();
            return platform;
        }

        private void Open(Func<MauiApp> createMauiApp)
        {
            DispatcherProvider.SetCurrent(_ui);
            _essentials.Install();
            MauiApp = createMauiApp();

            _ticker = new UiTicker(_ui);
            var animationManager = new AnimationManager(_ticker);
            Application = (Application)MauiApp.Services.GetRequiredService<IApplication>();
            Application.Handler = new HeadlessHandler(new MauiContext(new HostServices(MauiApp.Services, animationManager, null)), new object(), OnApplicationCommand);

            _windowContext = new MauiContext(new HostServices(MauiApp.Services.CreateScope().ServiceProvider, animationManager, OnAlert));
            Window = (Window)((IApplication)Application).CreateWindow(new ActivationState(_windowContext));
            Window.Handler = new HeadlessHandler(_windowContext, new object(), OnApplicationCommand);
            Window.DescendantAdded += (s, e) => _ui.Dispatch(Realize);
            Realize();
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();
        }

        /// <summary>
        /// Gives every page and web view in the window its native view, as the platform does when
        /// they are added.
        /// </summary>
        private void Realize()
        {
            if (IsClosed)
            {
                return;
            }

            var elements = new[] { (Element)Window.Page }.Concat(Window.Navigation.ModalStack)
                .Where(e => e != null)
                .SelectMany(e => new[] { e }.Concat(e.GetVisualTreeDescendants().OfType<Element>()))
                .Concat(Window.Page is NavigationPage navigationPage ? navigationPage.Navigation.NavigationStack : Enumerable.Empty<Element>());
            foreach (var element in elements.Distinct().Where(e => e.Handler == null))
            {
                if (element is Page)
                {
                    element.Handler = new HeadlessHandler(_windowContext, new UIElement());
                }
                else if (element is WebView)
                {
                    element.Handler = new HeadlessWebViewHandler(_windowContext, Show);
                }
            }
        }

        private void OnApplicationCommand(string command, object args)
        {
            if (command == "Terminate" || command == "CloseWindow")
            {
                _ui.Dispatch(CloseOnUiThread);
            }
        }

        private Task<bool> OnAlert(Page page, AlertArguments alert)
        {
            _alerts.Add($"{alert.Title}: {alert.Message}");
            if (alert.Accept == null || alert.Cancel == null)
            {
                // One button leaves nothing to choose: the alert is shown and taken as read.
                Show($"[alert] {alert.Title}: {alert.Message} [{alert.Accept ?? alert.Cancel}]");
                return Task.FromResult(alert.Accept != null);
            }

            Show($"[alert] {alert.Title}: {alert.Message} [{alert.Accept}] [{alert.Cancel}] (click one)");
            _pendingAlert = alert;
            return alert.Result.Task;
        }

        /// <summary>
        /// The window's visible controls as text; the numbers it shows are the ones the commands
        /// take.
        /// </summary>
        public string Screen()
        {
            return _ui.Invoke(() =>
            {
                if (IsClosed)
                {
                    return "== the window is closed ==\n";
                }

                Realize();
                var screen = HeadlessHost.Screen.Of(Window, _pendingAlert);
                _targets = screen.Targets;
                return screen.Text;
            });
        }

        /// <summary>
        /// Runs one typed command, waits for the app to settle and returns the screen (or the
        /// reason the command was not understood).
        /// </summary>
        public string Execute(string commandLine)
        {
            var parts = (commandLine ?? string.Empty).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var command = parts.Length > 0 ? parts[0].ToLowerInvariant() : "show";
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            try
            {
                switch (command)
                {
                    case "show":
                        break;
                    case "type":
                        var (entry, text) = TargetAndRest(rest);
                        Type(entry, text);
                        break;
                    case "click":
                        Click(rest);
                        break;
                    case "pick":
                        var (picker, item) = TargetAndRest(rest);
                        Pick(picker, item);
                        break;
                    case "enter":
                        PressEnter();
                        break;
                    case "go":
                    case "newwindow":
                        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length == 0)
                        {
                            return "an address is needed\n";
                        }

                        var webView = words.Length > 1 ? words[0] : null;
                        if (command == "go")
                            FollowLink(words[^1], webView);
                        else
                            FollowLinkToNewWindow(words[^1], webView);
                        break;
                    case "wait" when double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds):
                        Thread.Sleep(TimeSpan.FromSeconds(seconds));
                        break;
                    case "quit":
                        Close();
                        return string.Empty;
                    default:
                        return Help + "\n";
                }
            }
            catch (ArgumentException ex)
            {
                return ex.Message + "\n";
            }

            WaitForIdle();
            return Screen();
        }

        private static (string target, string rest) TargetAndRest(string text)
        {
            var parts = text.Split(' ', 2);
            return (parts[0], parts.Length > 1 ? parts[1] : string.Empty);
        }

        /// <summary>
        /// The text is typed into an entry or editor, replacing what it held.
        /// </summary>
        public void Type(string target, string text)
        {
            _ui.Invoke(() =>
            {
                switch (Find(target))
                {
                    case Entry entry when entry.IsEnabled:
                        entry.Text = text;
                        _focusedEntry = entry;
                        break;
                    case Editor editor when editor.IsEnabled:
                        editor.Text = text;
                        break;
                    default:
                        throw new ArgumentException($"{target} is not an entry that takes text");
                }
            });
        }

        /// <summary>
        /// A button is clicked (pressed and released), a check box or switch toggled, or an alert's
        /// button chosen.
        /// </summary>
        public void Click(string target)
        {
            _ui.Invoke(() =>
            {
                var found = Find(target);
                if (found is string answer && _pendingAlert != null)
                {
                    var alert = _pendingAlert;
                    _pendingAlert = null;
                    alert.SetResult(answer == alert.Accept);
                    return;
                }

                if (found is VisualElement { IsEnabled: false })
                {
                    throw new ArgumentException($"{target} is disabled");
                }

                switch (found)
                {
                    case Button button:
                        button.SendPressed();
                        button.SendReleased();
                        button.SendClicked();
                        break;
                    case ImageButton imageButton:
                        imageButton.SendPressed();
                        imageButton.SendReleased();
                        imageButton.SendClicked();
                        break;
                    case CheckBox checkBox:
                        checkBox.IsChecked = !checkBox.IsChecked;
                        break;
                    case Switch toggle:
                        toggle.IsToggled = !toggle.IsToggled;
                        break;
                    default:
                        throw new ArgumentException($"{target} cannot be clicked");
                }
            });
        }

        /// <summary>
        /// An item of a picker is chosen by its text (or its number, from 1).
        /// </summary>
        public void Pick(string target, string item)
        {
            _ui.Invoke(() =>
            {
                if (Find(target) is not Picker picker || !picker.IsEnabled)
                {
                    throw new ArgumentException($"{target} is not a picker");
                }

                var index = picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && int.TryParse(item, out var number) && number >= 1 && number <= picker.Items.Count)
                {
                    index = number - 1;
                }

                if (index < 0)
                {
                    throw new ArgumentException($"{picker.Title ?? target} has no item {item}");
                }

                picker.SelectedIndex = index;
            });
        }

        /// <summary>
        /// Enter is pressed: the page's native view hears the key first, then the entry last typed
        /// into completes.
        /// </summary>
        public void PressEnter()
        {
            _ui.Invoke(() =>
            {
                var page = CurrentPage();
                (page?.Handler?.PlatformView as UIElement)?.RaisePreviewKeyDown(new Microsoft.UI.Xaml.Input.KeyRoutedEventArgs(VirtualKey.Enter));
                if (_focusedEntry != null && _focusedEntry.IsVisible && _focusedEntry.IsEnabled)
                {
                    ((IEntry)_focusedEntry).Completed();
                }
            });
        }

        /// <summary>
        /// A link in a web view (the first visible one unless a target is given) is clicked.
        /// </summary>
        public void FollowLink(string url, string webView = null)
        {
            _ui.Invoke(() => FindWebView(webView).FollowLink(url));
        }

        /// <summary>
        /// A link that opens in a new window is clicked in a web view.
        /// </summary>
        public void FollowLinkToNewWindow(string url, string webView = null)
        {
            _ui.Invoke(() => FindWebView(webView).FollowLinkToNewWindow(url));
        }

        private HeadlessWebViewHandler FindWebView(string target)
        {
            var webView = target == null ? FirstVisible<WebView>() : Find(target) as WebView;
            return webView?.Handler as HeadlessWebViewHandler ?? throw new ArgumentException("no web view is shown" + (target == null ? string.Empty : " as " + target));
        }

        private T FirstVisible<T>()
        {
            return HeadlessHost.Screen.Of(Window, _pendingAlert).Targets.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// A control by its number on the last screen, else by its text, placeholder, title, or
        /// StyleId/AutomationId among the controls shown now.
        /// </summary>
        private object Find(string target)
        {
            Realize();
            var shown = HeadlessHost.Screen.Of(Window, _pendingAlert).Targets;
            if (int.TryParse(target, out var number) && number >= 1 && number <= _targets.Count && shown.Contains(_targets[number - 1]))
            {
                return _targets[number - 1];
            }

            string[] Names(object control) => control switch
            {
                string text => new[] { text },
                Button button => new[] { button.Text, button.StyleId, button.AutomationId },
                Entry entry => new[] { entry.Placeholder, entry.StyleId, entry.AutomationId },
                Picker picker => new[] { picker.Title, picker.StyleId, picker.AutomationId },
                VisualElement element => new[] { element.StyleId, element.AutomationId },
                _ => Array.Empty<string>()
            };

            // While an alert is open, only its buttons can be reached.
            var candidates = _pendingAlert != null ? shown.OfType<string>().Cast<object>().ToList() : shown;
            return candidates.FirstOrDefault(c => Names(c).Any(n => string.Equals(n, target, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ArgumentException($"nothing on the screen is {target}");
        }

        private Page CurrentPage()
        {
            var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page;
            return page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;
        }

        /// <summary>
        /// Runs the function on the UI thread, as code of the app would run there.
        /// </summary>
        public T Invoke<T>(Func<T> function) => _ui.Invoke(function);

        public void Invoke(Action action) => _ui.Invoke(action);

        /// <summary>
        /// Waits until the condition, checked on the UI thread, holds; false after the timeout.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!_ui.Invoke(condition))
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to do and no animation has run for half a
        /// second (at most three seconds), so that what a command set off has been shown.
        /// </summary>
        public void WaitForIdle()
        {
            var end = DateTime.UtcNow.AddSeconds(3);
            var idleSince = DateTime.UtcNow;
            while (DateTime.UtcNow < end && DateTime.UtcNow - idleSince < TimeSpan.FromMilliseconds(500))
            {
                Thread.Sleep(50);
                if (!_ui.IsIdle || _ticker?.IsRunning == true)
                {
                    idleSince = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// The window is closed, as by its close button: the app hears that it is being destroyed.
        /// </summary>
        public void Close()
        {
            if (!IsClosed)
            {
                _ui.Invoke(CloseOnUiThread);
                WaitForIdle();
            }
        }

        private void CloseOnUiThread()
        {
            if (IsClosed)
            {
                return;
            }

            IsClosed = true;
            ((IWindow)Window).Deactivated();
            ((IWindow)Window).Destroying();
            Show("[window closed]");
        }

        public void Dispose()
        {
            Close();
            _ui.Stop();
        }

        private void OnUnhandledException(Exception exception)
        {
            _unhandledExceptions.Add(exception);
            Show("[unhandled exception] " + exception);
        }

        private void Show(string text)
        {
            lock (_output)
            {
                _output.WriteLine(text);
                _output.Flush();
            }
        }
    }

    /// <summary>
    /// The app's services, with what the platform adds for its window: the animation manager that
    /// ticks on the UI thread and the alert dialog.
    /// </summary>
    internal sealed class HostServices : IServiceProvider, IKeyedServiceProvider
    {
        private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        private readonly IServiceProvider _services;
        private readonly IAnimationManager _animationManager;
        private readonly Func<Page, AlertArguments, Task<bool>> _alert;

        public HostServices(IServiceProvider services, IAnimationManager animationManager, Func<Page, AlertArguments, Task<bool>> alert)
        {
            _services = services;
            _animationManager = animationManager;
            _alert = alert;
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(IAnimationManager) ? _animationManager : _services.GetService(serviceType);
        }

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            if (_alert != null && DisplayAlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>))
            {
                return _alert;
            }

            return (_services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey)
        {
            return GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
        }
    }
}

using Microsoft.Extensions.DependencyInjection;
using NortaNor.Core;
using NortaNor.Core.AppUpdate;
using NortaNor.Core.FiscalPrinter;
using NortaNor.Core.RabbitMQ;

namespace NortaNor
{
    public partial class App : Application
    {
        private readonly IServiceProvider _services;

        public App(IServiceProvider services)
        {
            _services = services;
            InitializeComponent();
        }

        public static Color PrimaryColor => (Color)Current.Resources["Primary"];

        /// <summary>
        /// Null follows the system theme; true or false forces dark or light.
        /// </summary>
        public static void ApplyMauiAppTheme(bool? darkTheme)
        {
            Current.UserAppTheme = darkTheme == null ? AppTheme.Unspecified : darkTheme.Value ? AppTheme.Dark : AppTheme.Light;
        }

        /// <summary>
        /// The window opens on the sign-in page, built from the services its constructor names.
        /// </summary>
        protected override Window CreateWindow(IActivationState activationState)
        {
            var loginPageServices = typeof(LoginPage).GetConstructors()[0].GetParameters()
                .Select(parameter => _services.GetRequiredService(parameter.ParameterType))
                .ToArray();

            var window = new Window(new NavigationPage(ViewServices.ResolvePage<LoginPage>(loginPageServices)));
            window.Destroying += OnWindowDestroying;
            window.Destroying += Updater.UpdateApp;
            return window;
        }

        /// <summary>
        /// A receipt being printed is finished before the queue and the device loops stop.
        /// </summary>
        private async void OnWindowDestroying(object sender, EventArgs e)
        {
            ApplicationShutdown.RequestShutdown();
            await _services.GetRequiredService<FiscalPrint>().WaitForFiscalReceiptPrintCompletionAsync();
            _services.GetRequiredService<RabbitMQService>().Stop();
            _services.GetRequiredService<MainDeviceLoopManager>().Stop();
        }
    }
}

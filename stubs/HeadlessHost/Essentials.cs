// Part of the headless host, the stand-in for the Windows platform: the MAUI Essentials that the
// app calls (Connectivity, AppInfo, FileSystem, Launcher, DeviceInfo), answered as an unpackaged
// Windows app would answer them. Their setters are internal to MAUI, so they are set by reflection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace HeadlessHost
{
    internal sealed class Essentials : IConnectivity, IAppInfo, IFileSystem, ILauncher, IDeviceInfo
    {
        private readonly Action<string> _show;

        public Essentials(Action<string> show)
        {
            _show = show;
        }

        /// <summary>
        /// The pages that the platform's browser was asked to open.
        /// </summary>
        public List<Uri> Opened { get; } = new List<Uri>();

        public void Install()
        {
            Set(typeof(Connectivity), "SetCurrent", this);
            Set(typeof(AppInfo), "SetCurrent", this);
            Set(typeof(FileSystem), "SetCurrent", this);
            Set(typeof(DeviceInfo), "SetCurrent", this);
            Set(typeof(Launcher), "SetDefault", this);
        }

        private static void Set(Type facade, string setter, object implementation)
        {
            facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementation });
        }

        // The app's own assembly: the one that declares its Application class.
        private static AssemblyName App => (Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly()).GetName();

        // IConnectivity: Windows asks for the internet connection profile; here, any network
        // interface that is up besides the loopback one.
        public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(i => i.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet => ConnectionProfile.Ethernet,
                NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
                _ => ConnectionProfile.Unknown
            })
            .Distinct();

        public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add { }
            remove { }
        }

        // IAppInfo
        public string PackageName => App.Name;
        public string Name => App.Name;
        public Version Version => App.Version;
        public string VersionString => Version.ToString();
        public string BuildString => Version.Revision.ToString();
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        public void ShowSettingsUI() => _show("[settings] the app's settings page is opened");

        // IFileSystem: an unpackaged app keeps its files under the user's local application data,
        // and its package is the program's folder.
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(LocalFolder, "Cache")).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(LocalFolder, "Data")).FullName;

        private string LocalFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), PackageName);

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

        // ILauncher: the default browser or file viewer opens; here it is shown in the output.
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri)
        {
            Opened.Add(uri);
            _show($"[browser] {uri}");
            return Task.FromResult(true);
        }

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            Opened.Add(new Uri(request.File.FullPath));
            _show($"[file viewer] {request.File.FullPath}");
            return Task.FromResult(true);
        }

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        // IDeviceInfo: MAUI's own controls ask which platform they run on.
        public string Model => "headless host";
        public string Manufacturer => string.Empty;
        string IDeviceInfo.Name => Environment.MachineName;
        string IDeviceInfo.VersionString => Environment.OSVersion.VersionString;
        Version IDeviceInfo.Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }
}

// Stand-in for Xamarin.Essentials (the phone's services): version tracking, connectivity, display, file picker, permissions, browser, email, Platform.Init.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class EssentialsDevice
    {
        public static Func<Task<IEnumerable<string>>> PickFiles;
        public static Action<Uri> OpenBrowser;
        public static Action<EmailMessage> ComposeEmail;
        public static bool? InternetOverride;
    }

    public static class Platform
    {
        internal static Activity CurrentActivity;

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
            VersionTracking.Track();
        }
    }

    public static class VersionTracking
    {
        const string VersionsKey = "VersionTracking.Versions";
        const string BuildsKey = "VersionTracking.Builds";
        static bool _tracked;
        static bool _firstLaunchEver;
        static bool _firstLaunchForBuild;

        /// <summary>
        /// Version and build both come from the assembly version, with three parts and all four
        /// parts, where Xamarin.Essentials reads the app package's version name and version code.
        /// </summary>
        public static string CurrentVersion => AppVersion().ToString(3);

        public static bool IsFirstLaunchEver
        {
            get
            {
                EnsureTracked();
                return _firstLaunchEver;
            }
        }

        public static bool IsFirstLaunchForCurrentBuild
        {
            get
            {
                EnsureTracked();
                return _firstLaunchForBuild;
            }
        }

        static Version AppVersion()
        {
            var assembly = Platform.CurrentActivity?.GetType().Assembly ?? System.Reflection.Assembly.GetEntryAssembly();
            return assembly.GetName().Version;
        }

        static void EnsureTracked()
        {
            if (!_tracked)
            {
                Track();
            }
        }

        // Each app start (Platform.Init) reads the record of earlier launches and adds this version and build to it.
        internal static void Track()
        {
            string file = Path.Combine(AndroidDevice.DataFolder, "preferences.json");
            var preferences = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
            var versions = Split(preferences, VersionsKey);
            var builds = Split(preferences, BuildsKey);
            string build = AppVersion().ToString();

            _firstLaunchEver = versions.Count == 0 && builds.Count == 0;
            _firstLaunchForBuild = !builds.Contains(build);
            if (!versions.Contains(CurrentVersion))
            {
                versions.Add(CurrentVersion);
            }
            if (_firstLaunchForBuild)
            {
                builds.Add(build);
            }
            preferences[VersionsKey] = string.Join("|", versions);
            preferences[BuildsKey] = string.Join("|", builds);
            Directory.CreateDirectory(AndroidDevice.DataFolder);
            File.WriteAllText(file, JsonSerializer.Serialize(preferences));
            _tracked = true;
        }

        static List<string> Split(Dictionary<string, string> preferences, string key)
        {
            return preferences.TryGetValue(key, out string value) && value.Length > 0
                ? value.Split('|').ToList()
                : new List<string>();
        }
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess
        {
            get
            {
                if (EssentialsDevice.InternetOverride.HasValue)
                {
                    return EssentialsDevice.InternetOverride.Value ? NetworkAccess.Internet : NetworkAccess.None;
                }
                // Xamarin.Essentials asks Android's connectivity service, but here Internet means
                // an interface that is up with an IPv4 gateway or a global IPv6 address, whose
                // first byte masked with 0xE0 gives 0x20, as 0x2A does; InternetOverride, when
                // set, forces Internet or None.
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPProperties()).ToList();
                if (up.Any(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                    || p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
                        && (a.Address.GetAddressBytes()[0] & 0xE0) == 0x20)))
                {
                    return NetworkAccess.Internet;
                }
                return up.Count > 0 ? NetworkAccess.Local : NetworkAccess.None;
            }
        }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Only the value is kept here, whereas Xamarin.Essentials sets the window flag that keeps
        /// the screen on.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
    }

    public static class FilePicker
    {
        public static async Task<IEnumerable<FileResult>> PickMultipleAsync()
        {
            var paths = EssentialsDevice.PickFiles == null ? null : await EssentialsDevice.PickFiles();
            if (paths == null || !paths.Any())
            {
                return null;
            }
            return paths.Select(p => new FileResult(Path.GetFullPath(p))).ToList();
        }
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        // The device's user has granted the app storage access (the app reads only files the user picks).
        public class StorageRead : BasePermission
        {
        }

        /// <summary>
        /// Every permission type reports Granted without asking, whereas Xamarin.Essentials checks
        /// Android's grant state, and its RequestAsync may prompt the user.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }

    public static class Browser
    {
        /// <summary>
        /// launchMode is ignored, and the delegate receives only the URI.
        /// </summary>
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            if (EssentialsDevice.OpenBrowser == null)
            {
                throw new FeatureNotSupportedException("This device has no browser.");
            }
            EssentialsDevice.OpenBrowser(uri);
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; } = new List<string>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            if (EssentialsDevice.ComposeEmail == null)
            {
                throw new FeatureNotSupportedException("This device has no email client.");
            }
            EssentialsDevice.ComposeEmail(message);
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }
}

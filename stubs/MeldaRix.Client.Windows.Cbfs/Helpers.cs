// Stand-in for the product's drive engine helpers: MeldaRix.Client.Windows.Cbfs.Helpers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Helpers;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    public static class Bytes
    {
        public static long FromKB(long kilobytes)
        {
            return kilobytes * 1024L;
        }

        public static long FromMB(long megabytes)
        {
            return FromKB(megabytes * 1024L);
        }

        public static long FromGB(long gigabytes)
        {
            return FromMB(gigabytes * 1024L);
        }
    }

    public interface ICheckoutHelper
    {
    }

    public class CheckoutHelper : ICheckoutHelper
    {
    }

    public interface IFileRecoveryHelper
    {
    }

    public class FileRecoveryHelper : IFileRecoveryHelper
    {
    }

    public interface IContentCacheMigrationHelper
    {
        Task RunMigrationIfNeeded();
    }

    public interface IFileSystemHelper
    {
        bool TryGetDiskSpace(string path, out ulong freeBytes, out ulong totalBytes);
    }

    public class FileSystemHelper : IFileSystemHelper
    {
        /// <summary>
        /// Measures the volume that holds the path; false when it cannot be read.
        /// </summary>
        public bool TryGetDiskSpace(string path, out ulong freeBytes, out ulong totalBytes)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                freeBytes = (ulong)drive.AvailableFreeSpace;
                totalBytes = (ulong)drive.TotalSize;
                return true;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                freeBytes = 0;
                totalBytes = 0;
                return false;
            }
        }
    }

    public class HashHelper : IHashHelper
    {
    }

    public interface IPathHelper
    {
        Task<bool> IsPathRootedInFavorites(InternalPath path);
    }

    /// <summary>
    /// Favorites sit under their own top folder of the drive.
    /// </summary>
    public class PathHelper : IPathHelper
    {
        private const string FavoritesFolderName = "Favorites";

        public Task<bool> IsPathRootedInFavorites(InternalPath path)
        {
            var topFolder = path.Segments.FirstOrDefault();
            return Task.FromResult(topFolder == new FileName(FavoritesFolderName));
        }
    }

    public interface IProcessHelper
    {
        bool IsProcessRunning(string processName, bool currentSessionOnly);

        void KillProcess(string processName, bool currentSessionOnly);

        void SelectFileInExplorer(string filePath);
    }

    public class ProcessHelper : IProcessHelper
    {
        public bool IsProcessRunning(string processName, bool currentSessionOnly)
        {
            return GetProcesses(processName, currentSessionOnly).Any();
        }

        public void KillProcess(string processName, bool currentSessionOnly)
        {
            foreach (var process in GetProcesses(processName, currentSessionOnly))
            {
                process.Kill();
            }
        }

        public void SelectFileInExplorer(string filePath)
        {
            Process.Start("explorer.exe", $"/select,\"{filePath}\"");
        }

        private static Process[] GetProcesses(string processName, bool currentSessionOnly)
        {
            var sessionId = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName(processName)
                .Where(process => !currentSessionOnly || process.SessionId == sessionId)
                .ToArray();
        }
    }

    public static class PropertyChangedHelper
    {
        private static IUIDispatcherService dispatcherService;

        /// <summary>
        /// The dispatcher that property-change notifications are raised on.
        /// </summary>
        public static void SetDispatcherService(IUIDispatcherService uiDispatcherService)
        {
            dispatcherService = uiDispatcherService;
        }
    }

    public interface IRegistryHelper
    {
        RegistryKey OpenSubKey(RegistryKey parentKey, string name);

        RegistryKey OpenWritableSubKey(RegistryKey parentKey, string name);

        RegistryKey CreateSubKey(RegistryKey parentKey, string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options);

        string[] GetSubKeyNames(RegistryKey key);

        RegistryValueKind GetValueKind(RegistryKey key, string valueName);

        void SetValue(RegistryKey key, string valueName, object value);

        bool TryGetValue(RegistryKey key, string valueName, out object value);

        bool TryGetValue<T>(RegistryKey key, string valueName, out T value);
    }

    public class RegistryHelper : IRegistryHelper
    {
        public RegistryKey OpenSubKey(RegistryKey parentKey, string name)
        {
            return parentKey?.OpenSubKey(name);
        }

        public RegistryKey OpenWritableSubKey(RegistryKey parentKey, string name)
        {
            return parentKey?.OpenSubKey(name, true);
        }

        public RegistryKey CreateSubKey(RegistryKey parentKey, string name, RegistryKeyPermissionCheck permissionCheck, RegistryOptions options)
        {
            return parentKey?.CreateSubKey(name, permissionCheck, options);
        }

        public string[] GetSubKeyNames(RegistryKey key)
        {
            return key?.GetSubKeyNames() ?? new string[0];
        }

        public RegistryValueKind GetValueKind(RegistryKey key, string valueName)
        {
            return key.GetValueKind(valueName);
        }

        public void SetValue(RegistryKey key, string valueName, object value)
        {
            key.SetValue(valueName, value);
        }

        public bool TryGetValue(RegistryKey key, string valueName, out object value)
        {
            value = key?.GetValue(valueName);
            return value != null;
        }

        /// <summary>
        /// False when the value is missing or of another type.
        /// </summary>
        public bool TryGetValue<T>(RegistryKey key, string valueName, out T value)
        {
            if (TryGetValue(key, valueName, out object found) && found is T typed)
            {
                value = typed;
                return true;
            }

            value = default(T);
            return false;
        }
    }

    public interface ISyncAppExitHelper
    {
        Task<bool> Close(int waitSeconds, CancellationToken cancellationToken);
    }

    public interface IUserProfileContainerHelper
    {
        bool IsUpmEnabled { get; }

        bool IsRedirectedToUpm { get; }
    }

    /// <summary>
    /// Profile management is on when its policy says the service is active; the app's storage is
    /// then redirected when its local data folder lies inside the user profile.
    /// </summary>
    public class UserProfileContainerHelper : IUserProfileContainerHelper
    {
        private const string UpmPolicyKey = "SOFTWARE\\Policies\\Obrotro\\UserProfileManager";

        public bool IsUpmEnabled
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(UpmPolicyKey))
                {
                    return Equals(key?.GetValue("ServiceActive"), 1);
                }
            }
        }

        public bool IsRedirectedToUpm
        {
            get
            {
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return IsUpmEnabled && !string.IsNullOrEmpty(profile) && localData.StartsWith(profile, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public interface IVelvaNoRegistryWrapper
    {
        void SetLaunchOnStartup(bool launchOnStartup);

        void SetIEBrowserEmulation(string executableName, int emulationVersion);
    }

    /// <summary>
    /// The start-up entry and the browser emulation the app keeps in the user's registry.
    /// </summary>
    public class VelvaNoRegistryWrapper : IVelvaNoRegistryWrapper
    {
        private const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string BrowserEmulationKey = "SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION";
        private const string RunValueName = "VelvaNo";

        public static bool ShouldLaunchOnStartup()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return key?.GetValue(RunValueName) != null;
            }
        }

        public void SetLaunchOnStartup(bool launchOnStartup)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (launchOnStartup)
                {
                    key.SetValue(RunValueName, $"\"{Process.GetCurrentProcess().MainModule.FileName}\" --autostart");
                }
                else
                {
                    key.DeleteValue(RunValueName, false);
                }
            }
        }

        public void SetIEBrowserEmulation(string executableName, int emulationVersion)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(BrowserEmulationKey))
            {
                key.SetValue(executableName, emulationVersion, RegistryValueKind.DWord);
            }
        }
    }

    public interface IVersionHelper
    {
        VersionHelper.DotNetVersionNumber DotNetVersion { get; }

        Version GetOSVersion();
    }

    public class VersionHelper : IVersionHelper
    {
        private const string NetFrameworkKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";

        public enum DotNetVersionNumber
        {
            Unknown,
            Net462,
            Net47,
            Net471,
            Net472,
            Net48
        }

        /// <summary>
        /// Read from the release number the .NET Framework 4 setup records.
        /// </summary>
        public DotNetVersionNumber DotNetVersion
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(NetFrameworkKey))
                {
                    var release = key?.GetValue("Release") is int value ? value : 0;
                    if (release >= 528040)
                    {
                        return DotNetVersionNumber.Net48;
                    }
                    if (release >= 461808)
                    {
                        return DotNetVersionNumber.Net472;
                    }
                    if (release >= 461308)
                    {
                        return DotNetVersionNumber.Net471;
                    }
                    if (release >= 460798)
                    {
                        return DotNetVersionNumber.Net47;
                    }
                    if (release >= 394802)
                    {
                        return DotNetVersionNumber.Net462;
                    }
                    return DotNetVersionNumber.Unknown;
                }
            }
        }

        public Version GetOSVersion()
        {
            return Environment.OSVersion.Version;
        }
    }

    public interface IWinfspCallbackHelper
    {
    }

    public class WinfspCallbackHelper : IWinfspCallbackHelper
    {
    }

    public interface IWinfspProcessHelper
    {
    }

    public class WinfspProcessHelper : IWinfspProcessHelper
    {
    }

    public static class OAuthHelper
    {
        /// <summary>
        /// The placeholder credentials the app config is built with, the same in every environment.
        /// </summary>
        public static string GetOAuthClientId(SFEnvironmentType environmentType)
        {
            return "YOUR_OAUTH_CLIENT_ID";
        }

        public static string GetOAuthClientSecret(SFEnvironmentType environmentType)
        {
            return "YOUR_OAUTH_CLIENT_SECRET";
        }
    }
}

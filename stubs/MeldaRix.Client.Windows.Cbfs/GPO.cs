// Stand-in for the product's group-policy reader: MeldaRix.Client.Windows.Cbfs.GPO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.GPO
{
    /// <summary>
    /// A drive the policy maps for the user.
    /// </summary>
    public class GpoMountPoint
    {
        public GpoMountPoint(MountPointPath mountPointPath)
        {
            MountPointPath = mountPointPath;
        }

        public MountPointPath MountPointPath { get; }
    }

    public interface IGpoService
    {
        bool? EnableApplication { get; }

        bool HasValidGpoConfig { get; }

        MeldaRixAccount? Account { get; }

        string CacheLocation { get; }

        long? CacheSizeInMB { get; }

        bool UseCacheLocationForDatabases { get; }

        bool? ClearCacheOnLogout { get; }

        bool AlwaysRestartOnLogout { get; }

        long LogsFolderSizeInMB { get; }

        bool? PrefetchMetadata { get; }

        AutoCheckOutMode? AutoCheckOutMode { get; }

        IList<GpoMountPoint> MountPoints { get; }
    }

    /// <summary>
    /// Reads the policies an administrator set for the app, machine policies before user ones. A
    /// policy that is not set reads as null, or as the app's default where it has one.
    /// </summary>
    public class GpoService : IGpoService
    {
        private const string PolicyKey = "SOFTWARE\\Policies\\Obrotro\\VelvaNo";
        private const long DefaultLogsFolderSizeInMB = 100;

        public bool? EnableApplication => ReadBool("EnableApplication");

        /// <summary>
        /// A cache location, when set, must be an absolute path.
        /// </summary>
        public bool HasValidGpoConfig => CacheLocation == null || Path.IsPathRooted(CacheLocation);

        public MeldaRixAccount? Account
        {
            get
            {
                var subdomain = ReadString("Subdomain");
                if (subdomain == null)
                {
                    return null;
                }

                return new MeldaRixAccount(subdomain, ReadString("AppControlPlane"));
            }
        }

        public string CacheLocation => ReadString("CacheLocation");

        public long? CacheSizeInMB => ReadLong("CacheSizeInMB");

        public bool UseCacheLocationForDatabases => ReadBool("UseCacheLocationForDatabases") ?? false;

        public bool? ClearCacheOnLogout => ReadBool("ClearCacheOnLogout");

        public bool AlwaysRestartOnLogout => ReadBool("AlwaysRestartOnLogout") ?? false;

        public long LogsFolderSizeInMB => ReadLong("LogsFolderSizeInMB") ?? DefaultLogsFolderSizeInMB;

        public bool? PrefetchMetadata => ReadBool("PrefetchMetadata");

        public AutoCheckOutMode? AutoCheckOutMode
        {
            get
            {
                return Enum.TryParse(ReadString("AutoCheckOutMode"), out AutoCheckOutMode mode) ? mode : (AutoCheckOutMode?)null;
            }
        }

        /// <summary>
        /// The MountPoints policy lists one drive path a line; a line that is no full path is skipped.
        /// </summary>
        public IList<GpoMountPoint> MountPoints
        {
            get
            {
                var value = ReadValue("MountPoints");
                var paths = value as string[] ?? (value as string)?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
                return paths
                    .Select(path => path.Trim())
                    .Where(MountPointPath.IsValidMountPointPath)
                    .Select(path => new GpoMountPoint(new MountPointPath(path)))
                    .ToList();
            }
        }

        private static object ReadValue(string valueName)
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var key = hive.OpenSubKey(PolicyKey))
                {
                    var value = key?.GetValue(valueName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        private static string ReadString(string valueName)
        {
            var value = ReadValue(valueName)?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static long? ReadLong(string valueName)
        {
            return long.TryParse(ReadString(valueName), out var value) ? value : (long?)null;
        }

        private static bool? ReadBool(string valueName)
        {
            var value = ReadLong(valueName);
            return value.HasValue ? value.Value != 0 : (bool?)null;
        }
    }
}

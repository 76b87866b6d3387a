// Stand-in for the product's sync services: MeldaRix.Client.Sync.Services.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using Microsoft.Win32;

namespace MeldaRix.Client.Sync.Services
{
    /// <summary>
    /// Protects data for the current Windows user.
    /// </summary>
    public interface ICryptoService
    {
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy);

        object Protect(byte[] userData, byte[] optionalEntropy);

        void GetRandomBytes(byte[] data);
    }

    /// <summary>
    /// The users this machine keeps.
    /// </summary>
    public interface ILocalUserService
    {
        /// <summary>
        /// Null when no user has signed in yet.
        /// </summary>
        Task<ILocalUser> GetLastLoggedInUserAsync();

        Task UpdateUserAsync(ILocalUser user);
    }

    /// <summary>
    /// Keeps the user saved last, for as long as the app runs.
    /// </summary>
    public class RoamingLocalUserService : ILocalUserService
    {
        private ILocalUser lastLoggedInUser;

        public Task<ILocalUser> GetLastLoggedInUserAsync()
        {
            return Task.FromResult(lastLoggedInUser);
        }

        public Task UpdateUserAsync(ILocalUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            lastLoggedInUser = user;
            return Task.CompletedTask;
        }
    }

    public interface ISyncCrawlService
    {
    }

    public class SyncCrawlService : ISyncCrawlService
    {
    }

    public interface ISyncDbPathProvider
    {
    }

    public class SyncDbPathProvider : ISyncDbPathProvider
    {
    }

    /// <summary>
    /// What the older sync app left in the registry.
    /// </summary>
    public interface ISyncRegistryProvider
    {
        /// <summary>
        /// The folder the sync app keeps its files in; null when it is not installed.
        /// </summary>
        string SyncRootPath { get; }
    }

    public class SyncRegistryProvider : ISyncRegistryProvider
    {
        private const string SyncKey = @"SOFTWARE\Obrotro\Sync";
        private const string SyncRootValue = "SyncRoot";

        public string SyncRootPath
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SyncKey))
                {
                    return key?.GetValue(SyncRootValue) as string;
                }
            }
        }
    }

    /// <summary>
    /// The sync app's folder: where it is, and moving it aside so the drive takes its place.
    /// </summary>
    public class SyncRootManager : ISyncRootManager
    {
        private readonly ISyncRegistryProvider syncRegistryProvider;

        public SyncRootManager(ISyncRegistryProvider syncRegistryProvider)
        {
            this.syncRegistryProvider = syncRegistryProvider;
        }

        public string GetSyncRoot()
        {
            return syncRegistryProvider.SyncRootPath;
        }

        /// <summary>
        /// Renames the folder to "&lt;name&gt; (moved)"; false when there is no folder or it
        /// cannot be moved.
        /// </summary>
        public bool TryMoveSyncRoot()
        {
            var root = GetSyncRoot();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return false;
            }

            try
            {
                var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.Move(trimmed, trimmed + " (moved)");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Counts the files in the sync app's folder that a migration would bring over.
    /// </summary>
    public class SyncItemInfoProvider : ISyncItemInfoProvider
    {
        private readonly ISyncRootManager syncRootManager;
        private bool counted;

        public SyncItemInfoProvider(ISyncRootManager syncRootManager)
        {
            this.syncRootManager = syncRootManager;
        }

        public long FilesToMigrateCount { get; private set; }

        public long FilesToMigrateSizeBytes { get; private set; }

        /// <summary>
        /// Counts again on a fresh analysis, else keeps an earlier count. False when cancelled or
        /// the folder cannot be read.
        /// </summary>
        public bool Initialize(CancellationToken cancellationToken, bool freshAnalysis)
        {
            if (counted && !freshAnalysis)
            {
                return true;
            }

            long count = 0;
            long size = 0;
            var root = syncRootManager.GetSyncRoot();
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                try
                {
                    foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        count++;
                        size += file.Length;
                    }
                }
                catch (IOException)
                {
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }

            FilesToMigrateCount = count;
            FilesToMigrateSizeBytes = size;
            counted = true;
            return true;
        }
    }

    /// <summary>
    /// The record of which sync items a migration has brought over; the stand-in keeps none.
    /// </summary>
    public class SyncMigrationItemService : ISyncMigrationItemService
    {
        public void Initialize()
        {
        }

        public void Uninitialize()
        {
        }
    }
}

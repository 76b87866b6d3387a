// Stand-in for the product's client core library: the client services (MeldaRix.Client.Core.Services).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.NetSparkle;
using Microsoft.Win32;
using SQLite;

namespace MeldaRix.Client.Core.Services
{
    public interface IReportingService : IDisposable
    {
        void SetMetadataForSession(CustomDimension key, string value);

        void LeaveBreadcrumb(string breadcrumb);

        void HandledException(Exception exception, bool isFatal = false, Dictionary<string, string> extraLogData = null);

        void SendEvent(EventAction action);

        void SendView(AnalyticsPage screenName);

        void StartTiming(EventTiming key);

        TimeSpan? StopAndSendTiming(EventTiming key);

        Task<string> SendLogsAsync(string shareId, bool isFatal, string description, string appVersion, string logId = null);

        IDisposable PushRequestId(string suffix);

        /// <summary>
        /// The request id of the current flow, set by PushRequestId; null outside such a flow.
        /// </summary>
        string RequestId { get; }
    }

    public enum UiDispatcherPriority
    {
        Low,
        Normal,
        High
    }

    public interface IUIDispatcherService
    {
        void CheckBeginInvokeOnUI(Action action);

        void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority);
    }

    public interface IClipboardService
    {
        void SetUri(Uri uri);
    }

    /// <summary>
    /// Starts the services that live as long as a session, and stops them in reverse order. The
    /// app adds its session services with AddService.
    /// </summary>
    public interface IAppStateService
    {
        void AddService(Action start, Action stop);

        void StartServices();

        Task StopServices();
    }

    public class AppStateService : IAppStateService
    {
        private readonly List<(Action Start, Action Stop)> services = new List<(Action Start, Action Stop)>();
        private readonly object servicesLock = new object();
        private bool started;

        /// <summary>
        /// A service added while the session runs is started at once.
        /// </summary>
        public void AddService(Action start, Action stop)
        {
            bool startNow;
            lock (servicesLock)
            {
                services.Add((start, stop));
                startNow = started;
            }

            if (startNow)
            {
                start?.Invoke();
            }
        }

        public void StartServices()
        {
            List<(Action Start, Action Stop)> toStart;
            lock (servicesLock)
            {
                if (started)
                {
                    return;
                }

                started = true;
                toStart = services.ToList();
            }

            foreach (var service in toStart)
            {
                service.Start?.Invoke();
            }
        }

        public Task StopServices()
        {
            List<(Action Start, Action Stop)> toStop;
            lock (servicesLock)
            {
                if (!started)
                {
                    return Task.CompletedTask;
                }

                started = false;
                toStop = services.AsEnumerable().Reverse().ToList();
            }

            return Task.Run(() =>
            {
                foreach (var service in toStop)
                {
                    service.Stop?.Invoke();
                }
            });
        }
    }

    /// <summary>
    /// Asks the installer service of the machine to install an update.
    /// </summary>
    public interface IAppUpdateRequestService
    {
        bool ShouldRequestServiceForUpdate { get; }

        Task RequestUpdate(Version canaryVersion, Action<int> progress);
    }

    public class AppUpdateRequestService : IAppUpdateRequestService
    {
        /// <summary>
        /// No installer service runs beside the stand-in drive, so updates take the download path.
        /// </summary>
        public bool ShouldRequestServiceForUpdate => false;

        public Task RequestUpdate(Version canaryVersion, Action<int> progress)
        {
            throw new InvalidOperationException("No installer service is available to install the update.");
        }
    }

    public class BetaFeaturesSettings : IBetaFeaturesSettings
    {
        /// <summary>
        /// The admin setting is polled every 30 minutes.
        /// </summary>
        public int PollingIntervalInMs => 30 * 60 * 1000;
    }

    public interface ICrawlItemService
    {
    }

    public class CrawlItemService : ICrawlItemService
    {
    }

    public enum CredentialStatus
    {
        Failed
    }

    /// <summary>
    /// Keeps the OAuth tokens of the signed-in users, by token id.
    /// </summary>
    public class CredentialStorageProvider : ICredentialStorageProvider
    {
        private readonly ConcurrentDictionary<string, OAuthToken> tokens = new ConcurrentDictionary<string, OAuthToken>(StringComparer.OrdinalIgnoreCase);

        public void StoreOAuthToken(OAuthToken token, string tokenId)
        {
            tokens[tokenId] = token;
        }
    }

    /// <summary>
    /// Signs the sign-in request with the key configured as the "CustomSharedKey" setting.
    /// </summary>
    public class CustomSharedKeyService : ICustomSharedKeyService
    {
        private const string SharedKeySetting = "CustomSharedKey";
        private readonly ISettingsProvider settingsProvider;

        public CustomSharedKeyService(ISettingsProvider settingsProvider)
        {
            this.settingsProvider = settingsProvider;
        }

        public bool HasKey => !string.IsNullOrEmpty(GetKey());

        public string HashParameter => "h";

        public string GenerateHash(string clientId, string redirectUri, string responseType)
        {
            var key = GetKey();
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(clientId + "|" + redirectUri + "|" + responseType));
                return Convert.ToBase64String(hash);
            }
        }

        private string GetKey()
        {
            return settingsProvider.TryGetValue(SharedKeySetting, out string key) ? key : null;
        }
    }

    public enum DatabaseInsertResult
    {
        Inserted,
        Skipped
    }

    /// <summary>
    /// Moves the settings of the earlier Drive Mapper client into this client's settings.
    /// </summary>
    public class DmSettingsMigrator : IDmSettingsMigrator
    {
        public IEnumerable<string> SettingsFilePaths => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrotro", "DriveMapper"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "DriveMapper")
        };

        /// <summary>
        /// A setting this client already holds keeps its value.
        /// </summary>
        public void Migrate(IDictionary<string, dynamic> dmSettings, IDictionary<string, dynamic> cfWinSettings)
        {
            foreach (var setting in dmSettings)
            {
                if (!cfWinSettings.ContainsKey(setting.Key))
                {
                    cfWinSettings[setting.Key] = (object)setting.Value;
                }
            }
        }

        public void DeleteDmSettingsDirectories()
        {
            foreach (var path in SettingsFilePaths.Where(System.IO.Directory.Exists))
            {
                System.IO.Directory.Delete(path, true);
            }
        }
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        public DownloadCompletedEventArgs(bool success, string installerTempPath, Exception exception = null)
        {
            Success = success;
            InstallerTempPath = installerTempPath;
            Exception = exception;
        }

        public bool Success { get; }

        public string InstallerTempPath { get; }

        public Exception Exception { get; }
    }

    public class UpdateAvailableEventArgs : EventArgs
    {
        public UpdateAvailableEventArgs(NetSparkleAppCastItem updateItem)
        {
            UpdateItem = updateItem;
        }

        public NetSparkleAppCastItem UpdateItem { get; }
    }

    public enum UpgradeStartMethod
    {
        User
    }

    public interface IDriverSettingsProvider
    {
    }

    public class DriverSettingsProvider : IDriverSettingsProvider
    {
    }

    public enum EligibilityResult
    {
        Eligible,
        NotInstalled,
        UnsupportedVersion
    }

    public interface IEligibilityValidatorService
    {
        EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version maximumVersion);
    }

    /// <summary>
    /// A machine can move from the earlier sync client when a version of it within the bounds is
    /// installed (HKCU\SOFTWARE\Obrotro\Sync, value "Version").
    /// </summary>
    public class EligibilityValidatorService : IEligibilityValidatorService
    {
        private const string SyncKey = @"SOFTWARE\Obrotro\Sync";

        public EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version maximumVersion)
        {
            Version installed;
            using (var key = Registry.CurrentUser.OpenSubKey(SyncKey))
            {
                if (!Version.TryParse(key?.GetValue("Version") as string, out installed))
                {
                    return EligibilityResult.NotInstalled;
                }
            }

            if ((minimumVersion != null && installed < minimumVersion) || (maximumVersion != null && installed > maximumVersion))
            {
                return EligibilityResult.UnsupportedVersion;
            }

            return EligibilityResult.Eligible;
        }
    }

    public static class EncryptedEmailHelpers
    {
        /// <summary>
        /// Writes the message to a file of its own in a new temporary folder; the file is what the
        /// encrypted email uploads.
        /// </summary>
        public static async Task<FileInfo> CreateMessageFile(string message)
        {
            var folder = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            var file = new FileInfo(Path.Combine(folder.FullName, "Message.txt"));
            using (var writer = new StreamWriter(file.FullName, false, Encoding.UTF8))
            {
                await writer.WriteAsync(message ?? string.Empty);
            }

            file.Refresh();
            return file;
        }
    }

    public interface IEncryptionProvider
    {
    }

    public class EncryptionProvider : IEncryptionProvider
    {
    }

    public enum EnvironmentType
    {
        Desktop,
        Vda
    }

    public enum EventResult
    {
        Done,
        Error,
        Success,
        Failure
    }

    public interface IEvictionService
    {
    }

    public class EvictionService : IEvictionService
    {
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class SessionCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ExpiredItemsRemovalServiceOptions
    {
    }

    public interface IExpiredItemsRemovalService
    {
    }

    public class ExpiredItemsRemovalService : IExpiredItemsRemovalService
    {
    }

    public interface IFeaturePermissionService
    {
        bool IsSyncEnabled { get; }
    }

    /// <summary>
    /// Offline sync is offered while a user is signed in.
    /// </summary>
    public class FeaturePermissionService : IFeaturePermissionService
    {
        private readonly IIdentityService identityService;

        public FeaturePermissionService(IIdentityService identityService)
        {
            this.identityService = identityService;
        }

        public bool IsSyncEnabled => identityService.LocalUser != null;
    }

    /// <summary>
    /// One entry of a list of items.
    /// </summary>
    public class FileItemViewModel : SFViewModelBase
    {
        public FileItemViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public Item FileItem { get; private set; }

        public void SetItemInfo(Item item, bool isSelected, bool isExternalLink)
        {
            FileItem = item;
            OnPropertyChanged(nameof(FileItem));
        }
    }

    public class FolderBreadcrumb : BreadcrumbBase
    {
        public static readonly FolderBreadcrumb Load = Create<FolderBreadcrumb>("Folder.Load");
    }

    public class RequestItemsBreadcrumb : BreadcrumbBase
    {
        public static readonly RequestItemsBreadcrumb GenerateLink = Create<RequestItemsBreadcrumb>("RequestItems.GenerateLink");
    }

    public class SendItemsBreadcrumb : BreadcrumbBase
    {
        public static readonly SendItemsBreadcrumb ViaMeldaRix = Create<SendItemsBreadcrumb>("SendItems.ViaMeldaRix");

        public static readonly SendItemsBreadcrumb EncryptedEmail = Create<SendItemsBreadcrumb>("SendItems.EncryptedEmail");
    }

    public class SfWindowsItemBreadcrumb : BreadcrumbBase
    {
        public static readonly SfWindowsItemBreadcrumb WorkflowStart = Create<SfWindowsItemBreadcrumb>("SfWindowsItem.WorkflowStart");
    }

    public interface IFuseService
    {
    }

    public class FuseService : IFuseService
    {
    }

    public interface IConnectionChangeHandler
    {
        bool IsOnline { get; }

        event EventHandler<bool> ConnectionStateChanged;
    }

    public interface IDatabaseManager
    {
        Task InitializeUserDatabases(ILocalUser user);

        Task UninitializeCurrentUserDatabases();

        Task DeleteDatabases();
    }

    /// <summary>
    /// The exceptions reported so far, so that one is not reported twice.
    /// </summary>
    public interface IExceptionDatabase : IDatabase
    {
        Task<int> GetCount();

        Task<DatabaseInsertResult> Insert(Exception exception);

        Task DeleteExceptions(int count);
    }

    /// <summary>
    /// The remote actions that failed for good.
    /// </summary>
    public interface IFailedActionService
    {
        event EventHandler FailedActionsChanged;

        IReadOnlyCollection<FailedAction> GetFailedActions();
    }

    /// <summary>
    /// Tells Explorer that a folder of the drive changed. The stand-in drive is a plain folder,
    /// which Explorer watches by itself.
    /// </summary>
    public class FileSystemNotifier : IFileSystemNotifier
    {
        public void NotifyFolderContentChange(InternalPath path)
        {
        }
    }

    /// <summary>
    /// Compacts the user's SQLite databases under the database folder with SQLite's VACUUM: a
    /// database with free pages needs it, and the bytes freed are the files' size difference.
    /// </summary>
    public class DbVacuumService : IDbVacuumService
    {
        private readonly IDbPathProvider dbPathProvider;

        public DbVacuumService(IDbPathProvider dbPathProvider)
        {
            this.dbPathProvider = dbPathProvider;
        }

        public Progress<float> ProgressInFraction { get; } = new Progress<float>();

        public bool IsManualVacuumSupported()
        {
            return true;
        }

        public Task<IEnumerable<string>> GetDbNamesToVacuumAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => Directory.Exists(dbPathProvider.DbFolderPath)
                ? Directory.GetFiles(dbPathProvider.DbFolderPath, "*.db", SearchOption.AllDirectories).Where(HasFreePages).ToList()
                : Enumerable.Empty<string>(), cancellationToken);
        }

        public Task<long> VacuumDatabases(IEnumerable<string> dbFileNames, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var paths = dbFileNames.ToList();
                var freed = 0L;
                for (var i = 0; i < paths.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var size = new FileInfo(paths[i]).Length;
                    using (var connection = new SQLiteConnection(paths[i]))
                    {
                        connection.Execute("VACUUM");
                    }

                    freed += size - new FileInfo(paths[i]).Length;
                    ((IProgress<float>)ProgressInFraction).Report((i + 1f) / paths.Count);
                }

                return freed;
            }, cancellationToken);
        }

        private static bool HasFreePages(string path)
        {
            using (var connection = new SQLiteConnection(path))
            {
                return connection.ExecuteScalar<long>("PRAGMA freelist_count") > 0;
            }
        }
    }

    public interface INameValidator
    {
    }

    public class NameValidator : INameValidator
    {
    }

    public interface INavigationService
    {
    }

    public class NavigationService : INavigationService
    {
    }

    public interface IPropertyResetter
    {
    }

    public class PropertyResetter : IPropertyResetter
    {
    }

    public interface IRangeRequestDecider
    {
    }

    public class RangeRequestDecider : IRangeRequestDecider
    {
    }

    public interface IReadonlyFileContentService
    {
    }

    public class ReadonlyFileContentService : IReadonlyFileContentService
    {
    }

    public interface IRefreshService
    {
    }

    public class RefreshService : IRefreshService
    {
    }

    public interface IRunningObjectTableService
    {
    }

    public class RunningObjectTableService : IRunningObjectTableService
    {
    }

    public interface ISFResourceProvider
    {
    }

    public class SFResourceProvider : ISFResourceProvider
    {
    }

    public interface IZoneServiceCacheService
    {
    }

    public class ZoneServiceCacheService : IZoneServiceCacheService
    {
    }

    /// <summary>
    /// Talks to the Windows service that installs the drive; none runs beside the stand-in.
    /// </summary>
    public interface IFilesServiceCommunicator
    {
    }

    public class FilesServiceCommunicator : IFilesServiceCommunicator
    {
    }

    /// <summary>
    /// Sends the API client's requests. The stand-in client answers them from its own records.
    /// </summary>
    public class RequestExecutor : MeldaRix.Api.Client.Requests.Executors.IRequestExecutor
    {
    }

    public interface IMeldaRixCredentialsProvider
    {
    }

    public class MeldaRixCredentialsProvider : IMeldaRixCredentialsProvider
    {
    }

    public interface ISyncMigrationItemService
    {
        void Initialize();

        void Uninitialize();
    }

    /// <summary>
    /// The access-control view models registered under a key.
    /// </summary>
    public interface IViewModelService
    {
        AccessControlViewModel GetAccessControlViewModel(string key);

        void Unregister<T>(string key);
    }

    /// <summary>
    /// The server can order a device to forget its data. A check takes the server's order and
    /// keeps it in the "RemoteWipePending" setting until it has been carried out.
    /// </summary>
    public interface IRemoteWipeService
    {
        event EventHandler RemoteWipeStarted;

        event EventHandler RemoteWipeFinished;

        Task CheckAndPerformRemoteWipeIfNeeded();

        Task<bool> PerformRemoteWipe();
    }

    public class RemoteWipeService : IRemoteWipeService
    {
        private const string RemoteWipePendingSetting = "RemoteWipePending";
        private readonly ISettingsProvider settingsProvider;
        private readonly IMeldaRixClient client;

        public RemoteWipeService(ISettingsProvider settingsProvider, IMeldaRixClient client)
        {
            this.settingsProvider = settingsProvider;
            this.client = client;
        }

        public event EventHandler RemoteWipeStarted;

        public event EventHandler RemoteWipeFinished;

        public async Task CheckAndPerformRemoteWipeIfNeeded()
        {
            await PerformRemoteWipe();
        }

        public Task<bool> PerformRemoteWipe()
        {
            if (client is InternalMeldaRixClient server && server.RemoteWipeRequested)
            {
                settingsProvider[RemoteWipePendingSetting] = true;
                settingsProvider.Save();
                server.RemoteWipeRequested = false;
            }

            if (!settingsProvider.TryGetValue(RemoteWipePendingSetting, out bool pending) || !pending)
            {
                return Task.FromResult(false);
            }

            RemoteWipeStarted?.Invoke(this, EventArgs.Empty);
            settingsProvider.Remove(RemoteWipePendingSetting);
            settingsProvider.Save();
            RemoteWipeFinished?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// The client's user record, registered with the API client in place of User.
    /// </summary>
    public class LocalUser : User
    {
    }

    public class LocalAccountUser : AccountUser
    {
    }

    /// <summary>
    /// Each user's temporary files go to Temp\&lt;user id&gt; under the local storage folder.
    /// </summary>
    public class LocalStorageService : ILocalStorageService
    {
        private readonly ISettingsProvider settingsProvider;

        public LocalStorageService(ISettingsProvider settingsProvider)
        {
            this.settingsProvider = settingsProvider;
        }

        public DirectoryInfo GetTemporaryFolderForUser(User user)
        {
            var userFolder = string.IsNullOrEmpty(user?.Id) ? "Anonymous" : user.Id;
            return System.IO.Directory.CreateDirectory(Path.Combine(settingsProvider.LocalStorageRootDirectoryPath, "Temp", userFolder));
        }
    }

    /// <summary>
    /// The account a group policy assigns the client to.
    /// </summary>
    public struct MeldaRixAccount
    {
        public MeldaRixAccount(string subdomain, string appControlPlane)
        {
            Subdomain = subdomain;
            AppControlPlane = appControlPlane;
        }

        public string Subdomain { get; }

        public string AppControlPlane { get; }
    }

    public static class RuntimeEnvironment
    {
        private static readonly Lazy<bool> IsXenAppLazy = new Lazy<bool>(() =>
        {
            var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
            return !string.IsNullOrEmpty(sessionName) && !sessionName.Equals("Console", StringComparison.OrdinalIgnoreCase);
        });

        /// <summary>
        /// True in a remote session (any session but the console), where the client runs on a
        /// shared server.
        /// </summary>
        public static bool IsXenApp => IsXenAppLazy.Value;
    }

    /// <summary>
    /// Marks the constructor parameter that receives the key a view model is registered under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ServiceKeyAttribute : Attribute
    {
    }

    public static class CollectionSnapshotExtensions
    {
        /// <summary>
        /// A copy of the items as they are now.
        /// </summary>
        public static IReadOnlyList<T> Snapshot<T>(this IEnumerable<T> source)
        {
            return source?.ToList() ?? new List<T>();
        }
    }

    public static class ExceptionTypeExtensions
    {
        /// <summary>
        /// The exception itself or the first one it wraps that is a T; null when none is.
        /// </summary>
        public static T GetExceptionIfOfType<T>(this Exception exception) where T : Exception
        {
            return Extensions.ExceptionExtensions.Flatten(exception).OfType<T>().FirstOrDefault();
        }

        public static bool IsOfType<T>(this Exception exception) where T : Exception
        {
            return exception.GetExceptionIfOfType<T>() != null;
        }
    }
}

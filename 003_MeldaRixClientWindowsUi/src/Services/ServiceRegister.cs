/*
 * Builds the application's whole dependency graph in one SimpleIoc container. RegisterServices
 * runs the steps in a fixed order: option types, core infrastructure, settings and logging, the
 * API client and OAuth, file system and content caches, sync and transfer, remote actions, and
 * finally the view models and session services. Each private helper registers one area. Most
 * registrations only map a type for later resolution, but several steps resolve instances while
 * registering: feature-flag executions, the API client, the started connection service, the app
 * state service and the cyclic dependency handler. So anything a resolved service needs must be
 * registered earlier, and reordering calls can break startup. Some choices are fixed at
 * registration from group policy or the environment, such as whether CNS, the refresh crawler and
 * auto check-out are enabled, and named keys keep separate content-cache chains apart.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.SQLite;
using MeldaRix.Client.SQLite.Helpers;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Saml;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Vda;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Cbfs.Capabilities;
using MeldaRix.Client.Windows.Cbfs.CNS;
using MeldaRix.Client.Windows.Cbfs.CNS.Cache;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Content.Buffer;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Diff.LocalApply;
using MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems;
using MeldaRix.Client.Windows.Cbfs.ENS;
using MeldaRix.Client.Windows.Cbfs.Eviction;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Fetcher;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Interop;
using MeldaRix.Client.Windows.Cbfs.LocalOnly;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Mask;
using MeldaRix.Client.Windows.Cbfs.Mount.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Mount.Winfsp;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.FailureHandlers;
using MeldaRix.Client.Windows.Cbfs.Refresh.Crawler;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.Sync.Crawler;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Database;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.Transfer.Database;
using MeldaRix.Client.Windows.Cbfs.Transfer.Downloads;
using MeldaRix.Client.Windows.Cbfs.Transfer.Helpers;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Worker;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.COM;
using MeldaRix.Client.Windows.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.ConnectorAuth;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.FeatureFlags;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.Users;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using MeldaRix.Client.Windows.Ui.WebView2;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Ui.ContextMenu.Context;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.IPC.Addin;
using MeldaRix.Client.Windows.Ui.Services.Config;
using MeldaRix.Client.Windows.Ui.Services.EventLog;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Util.Clock;
using MeldaRix.Client.Windows.Ui.Util.Clock;
using FluentFlags = Obrotro.ContentCollaboration.Libraries.FluentFlags;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Holds no state of its own; every method works only through the container it is passed, so
    /// the same container carries all registrations and instances.
    /// </summary>
    public class ServiceRegister
    {
        /// <summary>
        /// Called once at startup. The providers are run after all services are registered, and
        /// appEventNotifier is registered near the end as a factory that returns the caller's own
        /// instance.
        /// </summary>
        public void RegisterServices(SimpleIoc ioc, IAppEventNotifier appEventNotifier, params IViewModelProvider[] providers)
        {
            // Option types go first so that services resolved during the later steps can already
            // find them. The cache predicate built here also reaches a registry that is only
            // registered much further down.
            SetupConfiguration(ioc);

            // The container registers itself under its interface and its concrete type, so
            // services can take it as a dependency and resolve other services lazily.
            ioc.Register<ISimpleIoc>(() => ioc);
            ioc.Register<SimpleIoc>(() => ioc);
            ioc.Register<IMessenger, Messenger>();
            ioc.Register<IFileSystem, FileSystem>();
            ioc.Register<IClock, SystemClock>();
            ioc.Register<IIdentityService, IdentityService>();
            // The default scheduler is registered as a factory; both worker pools, for transfers
            // and for remote actions, resolve it when they are built.
            ioc.Register(() => TaskScheduler.Default);

            ioc.Register<DesktopPlatformInfoProvider>();
            ioc.Register<AnalyticsEngine>();

            // Only the exception database is registered at this point; the other databases are
            // registered inside the later area helpers.
            RegisterDatabases(ioc);
            RegisterConnectionService(ioc);
            RegisterSettingsProvider(ioc);
            RegisterActionService(ioc);
            // Registry and environment helpers come early because IsCnsServiceEnabled resolves
            // IEnvironmentHelper during RegisterCnsClient, and other helpers may read them during
            // later eager resolutions.
            RegisterRegistryHelpers(ioc);

            ioc.Register<RuntimeClock>();
            ioc.Register<IDmSettingsMigrator, DmSettingsMigrator>();
            ioc.Register<IGpoService, GpoService>();
            ioc.Register<IAppConfigSettingsProvider, AppConfigSettingsProvider>();
            ioc.Register<IFeatureSettings, FeatureSettings>();
            ioc.Register<IBetaFeaturesSettings, BetaFeaturesSettings>();
            // An explicit factory builds the dispatcher. It is first resolved further down, where
            // it is handed to PropertyChangedHelper.
            ioc.Register<IUIDispatcherService>(() => new UIDispatcherService());
            ioc.Register<IClipboardService, ClipboardService>();
            ioc.Register<ILogSettingsProvider, LogSettingsProvider>();
            ioc.Register<MeldaRix.Api.Client.Logging.ILogger, LoggingService>();
            ioc.Register<IPathLengthUtils, PathLengthUtils>();
            // Feature flags must be registered before the first flag lookup.
            // RegisterReportingService, RegisterMeldaRixClient and the other helpers call
            // Get(...).Execute() on the flag registry immediately, so moving this line later makes
            // those calls fail.
            ioc.RegisterFeatureFlags();
            // Hard-quota services are registered right after the flag registry, ahead of the
            // services and context-menu pieces that take quota deciders and the action blacklist.
            RegisterHardQuotaServices(ioc);
            // The analytics service registration sits in its own helper, so swapping the
            // implementation touches only that method.
            RegisterAnalyticsService(ioc);
            ioc.Register<IErrorReportingService, ErrorReportingService>();
            ioc.Register<IContactService, MeldaRix.Client.ViewModels.Services.ContactService>();
            ioc.Register<ICompressionService, CompressionService>();
            ioc.Register<IReportingService, ReportingService>();
            ioc.Register<ICryptoService, CryptoService>();
            ioc.Register<IEncryptionProvider,EncryptionProvider>();
            // Registers the database path provider and manager. They come before the global
            // database and the capability cache, which sit on top of them.
            RegisterDatabaseServices(ioc);
            ioc.Register<IHashHelper, HashHelper>();
            ioc.Register<IGlobalDatabase, GlobalDatabase>();
            ioc.Register<ILocalUserService, RoamingLocalUserService>();
            // Registers error-reporting options, then executes the reporting flag, which needs the
            // flag registry registered above.
            RegisterReportingService(ioc);
            // The capability factory registered here resolves ICapabilityService on every call,
            // not here, so the later order of those registrations does not matter.
            RegisterCapabilityCacheService(ioc);
            ioc.Register<ICredentialStorageProvider, CredentialStorageProvider>();
            ioc.Register<IAppService, AppService>();

            // This step resolves IMeldaRixClient at once to build the OAuth service, so
            // everything that client needs (connection, settings, identity, logging) must already
            // be registered above.
            RegisterMeldaRixClient(ioc);

            // StopwatchFactory is configured statically, outside the container, so it affects
            // every caller in the process rather than just services resolved from this container.
            StopwatchFactory.RegisterStopwatch<StopwatchProvider>();
            // Resolving the dispatcher here builds it during registration and stores it in a
            // static helper. Property-change notifications from any model then go through this one
            // dispatcher.
            PropertyChangedHelper.SetDispatcherService(ioc.GetInstance<IUIDispatcherService>());

            ioc.Register<IFileSystemHelper, FileSystemHelper>();
            ioc.Register<IModelConverter, ModelConverter>();
            ioc.Register<IExplorerNotifier, ExplorerNotifier>();
            ioc.Register<IConnectorAuthCache, ConnectorAuthCache>();
            ioc.Register<IAllSharedInfoFetcher, AllSharedInfoFetcher>();
            ioc.Register<IFolderFetcher, FolderFetcher>();
            ioc.Register<IRemoteItemService, RemoteItemService>();
            ioc.Register<IFuseContextManager, CbfsContextManager>();
            ioc.Register<IPermissionService, PermissionService>();
            ioc.Register<IInternalActionService, InternalActionService>();
            ioc.Register<ILocalOnlyFileMatcher, LocalOnlyFileMatcher>();
            ioc.Register<IItemService, ItemService>();
            // The GPO sync decider is registered with autoStart set to false, the only
            // registration in this class that passes that argument.
            RegisterGpoSyncServices(ioc);
            // Registers the local item stack. Two further interfaces are served by casting the
            // resolved ILocalItemService, so both depend on what that implementation also
            // implements.
            RegisterLocalItemService(ioc);
            // Registers remote item storage. IRemoteItemStore reuses the instance resolved for
            // IRemoteItemDatabase through a hard cast to DbRemoteItemStore.
            RegisterRemoteItemService(ioc);
            ioc.Register<IExpiredItemsRemovalService, ExpiredItemsRemovalService>();
            RegisterFailureHandlers(ioc);
            ioc.Register<IConnectionChangeHandler, ConnectionChangeHandler>();
            ioc.Register<IMeldaRixDriveService, MeldaRixDriveService>();
            ioc.Register<IDownloadSpecificationFactory, DownloadSpecificationFactory>();
            ioc.Register<INavigationService, NavigationService>();
            ioc.Register<IBadgeService, BadgeService>();
            ioc.Register<ICheckoutHelper, CheckoutHelper>();
            ioc.Register<IContentChangeDecider, ContentChangeDecider>();
            ioc.Register<IPathHelper, PathHelper>();
            ioc.Register<IFileNameMaskFactory, MaskFactory>();
            ioc.Register<INameValidator, NameValidator>();
            ioc.Register<IMessageAggregatorService, MessageAggregatorService>();
            ioc.Register<IConnectorPathBuilder, ConnectorPathBuilder>();
            ioc.Register<IItemSearcher, ItemSearcher>();
            ioc.Register<IItemRelinker, ItemRelinker>();
            ioc.Register<INonDisposableContentRegistry, NonDisposableContentRegistry>();
            ioc.Register<INonDisposableContentDatabase, NonDisposableContentDatabase>();
            // Reads group policy and the runtime environment now to pick the crawler, so
            // IGpoService, registered above, must already resolve.
            RegisterRefreshService(ioc);
            ioc.Register<ICacheRootPathProvider, CacheRootPathProvider>();
            ioc.Register<IRangeRequestDecider, RangeRequestDecider>();
            // Wires the named cache chains. It relies on the keyed option and path-provider
            // registrations made in SetupConfiguration.
            RegisterFileContentService(ioc);
            // Registers mount and callback services and executes the mount-point flag after the
            // services it may depend on exist.
            RegisterCallbackServices(ioc);
            // Runs the ENS flag, then maps five ENS interfaces onto whatever the container returns
            // for IEnsService.
            RegisterEnsClient(ioc);
            // Chooses between the active and disabled CNS client parts from websocket support on
            // this machine, read during registration.
            RegisterCnsClient(ioc);
            ioc.Register<IDownloader, Downloader>();
            RegisterContextMenuServices(ioc);
            ioc.Register<IUpdateService, UpdateService>();
            RegisterConnectorAuthServices(ioc);
            ioc.Register<IFolderSelectHelper, FolderSelectHelper>();
            ioc.Register<IFilesSelectHelper, FilesSelectHelper>();
            ioc.Register<IVdaSsoProvider, VdaSsoProvider>();
            ioc.Register<ISFResourceProvider, SFResourceProvider>();
            ioc.Register<ISsoAuthHelper, SsoAuthHelper>();
            ioc.Register<IViewModelService, ViewModelService>();
            ioc.Register<FolderJpgLoader>();
            // The beta features service is bound to its disabled variant here, so every resolver
            // gets that one.
            ioc.Register<IBetaFeaturesService, BetaFeaturesServiceDisabled>();
            RegisterLoginServices(ioc);
            ioc.Register<IDummyItemsService, DummyItemsService>();
            ioc.Register<IFileRecoveryHelper, FileRecoveryHelper>();
            ioc.Register<IRunningObjectTableService, RunningObjectTableService>();
            ioc.Register<IRunningFiles, RunningFiles>();
            // Sync services are registered before transfer and remote actions, but they are all
            // only type mappings, so the order among these three calls is not what makes them
            // work.
            RegisterSyncServices(ioc);
            RegisterTransferServices(ioc);
            RegisterRemoteActionService(ioc);
            ioc.Register<IConnectorSsoAuthService, ConnectorSsoAuthService>();

            // View models are registered after every service above, so providers can resolve
            // services while registering. A provider that resolves something registered after this
            // loop, such as IAppStateService, would fail.
            foreach (var provider in providers)
            {
                // Each provider gets the same container; providers run in the order the caller
                // passed them.
                provider.RegisterViewModels(ioc);
            }

            // The connection service is first built and started here. Everything its constructor
            // needs must be registered above this line, since later registrations are not yet in
            // the container.
            ioc.GetInstance<IConnectionService>().Start();
            // Must stay above RegisterSessionServices, which resolves IAppStateService immediately
            // to attach the session services.
            ioc.Register<IAppStateService, AppStateService>();
            ioc.Register<IConnectorAuthInitiator, ConnectorAuthInitiator>();
            ioc.Register<ILocalStorageService, LocalStorageService>();
            ioc.Register<IProcessHelper, ProcessHelper>();
            ioc.Register<IWinfspProcessHelper, WinfspProcessHelper>();
            // Vacuum and eviction services are only mapped here; they are not resolved during
            // registration.
            RegisterDbVacuumService(ioc);
            RegisterEvictionService(ioc);
            ioc.Register<ILocalPathFinder, LocalPathFinder>();
            ioc.Register<IPathResolver, PathResolver>();
            ioc.Register<IPropertyResetter, PropertyResetter>();
            // Conflict detection registers the resolution listener that the session services start
            // later.
            RegisterConflictDetectionService(ioc);
            ioc.Register<IFeaturePermissionService, FeaturePermissionService>();
            // Reads the auto check-out mode from group policy now; a change in policy only takes
            // effect on the next registration run.
            RegisterAutoCheckOutService(ioc);
            ioc.Register<IDashboardItemActionsProvider, DashboardItemActionsProvider>();
            // The add-in IPC registration is driven entirely by a feature flag; the session
            // services resolve the add-in connection establisher only when they start.
            RegisterAddInIpc(ioc);
            // Resolves the app state service now and attaches start and stop actions; the services
            // themselves are resolved only when those actions run.
            RegisterSessionServices(ioc);
            ioc.Register<ILogoutActionFactory, LogoutActionFactory>();
            ioc.Register<IEventLogService, EventLogService>();
            RegisterUnhandledCrashReportServices(ioc);
            // Registers the communicator, uninstaller and update-request services; nothing is
            // resolved here.
            RegisterWindowsServiceRelatedServices(ioc);
            RegisterSyncMigrationServices(ioc);
            // Registered as a factory over the passed-in instance, so every resolve returns the
            // caller's notifier rather than a new one.
            ioc.Register<IAppEventNotifier>(() => appEventNotifier);
            ioc.Register<ICOMServer, COMServer>();
            ioc.Register<GlobalMessageListener>();
            ioc.Register<UserNotificationListener>();
            ioc.Register<IAppStateMaintainer, AppStateMaintainer>();
            ioc.Register<ILoginReminderSettings, LoginReminderSettings>();

            // The login-reminder flag runs after ILoginReminderSettings is registered on the
            // previous line, so anything it resolves can find those settings.
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("login-reminder-registration").Execute();
            ioc.Register<IZoneServiceCacheService, ZoneServiceCacheService>();
            RegisterFolderRedirectionServices(ioc);
            RegisterItemShareService(ioc);
            // Runs last because it builds its handler immediately from services registered
            // throughout this method.
            RegisterCyclicDependencyHandler(ioc);
		}
        /// <summary>
        /// Builds the handler eagerly and registers a factory over that one instance, so every
        /// resolve shares it.
        /// </summary>
        private void RegisterCyclicDependencyHandler(SimpleIoc ioc)
        {
            // Resolves the locked local item service, the directory entry store and the logger
            // now; the local function that builds the config is declared below but can be called
            // here, as C# allows.
            var cyclidDependencyHandler = new CyclicDependencyHandler(ioc.GetInstance<ILockedLocalItemService>(), ioc.GetInstance<IDirectoryEntryStore>(), ioc.GetInstance<ILogger>(), returnCyclicDependencyHandlerConfig());
            ioc.Register<ICyclicDependencyHandler>(() => cyclidDependencyHandler);
            // Reads the two limits from app config each time it is called. In this method it is
            // called once, before the handler is built.
            CyclicDependencyHandlerConfig returnCyclicDependencyHandlerConfig()
            {
                var appConfigSettingsProvider = ioc.GetInstance<IAppConfigSettingsProvider>();
                // Missing keys fall back to 0. For example, with neither key set, the handler gets
                // a depth limit of 0 and an item limit of 0.
                var searchItemLimit = appConfigSettingsProvider.GetValueOrDefault<int>(CyclicDependencyHandlerConfig.SearchItemLimitKey, 0);
                var searchDepthLimit = appConfigSettingsProvider.GetValueOrDefault<int>(CyclicDependencyHandlerConfig.SearchDepthLimitKey, 0);
                // The constructor takes depth first and item limit second, the reverse of the
                // order the keys are read above.
                return new CyclicDependencyHandlerConfig(searchDepthLimit, searchItemLimit);
            }
        }

        /// <summary>
        /// Registers the known-folder redirection services as plain type mappings; none is resolved
        /// here.
        /// </summary>
        private void RegisterFolderRedirectionServices(SimpleIoc ioc)
        {
            ioc.Register<IKnownFolderManagerFactory, KnownFolderManagerFactory>();
            ioc.Register<IVisualBasicFileSystemWrapper, VisualBasicFileSystemWrapper>();
            ioc.Register<IPathCreationService, PathCreationService>();
            ioc.Register<IKnownFolderService, KnownFolderService>();
            ioc.Register<IFolderBackupService, FolderBackupService>();
        }

        /// <summary>
        /// Kept as a separate step so the policy-driven offline sync decider is registered together
        /// with the item services.
        /// </summary>
        private void RegisterGpoSyncServices(SimpleIoc ioc)
        {
            ioc.Register<IForcedOfflineSyncDecider, ForcedOfflineSyncDecider>(autoStart: false);
        }

        /// <summary>
        /// Groups the registry wrappers and environment helpers. IEnvironmentHelper must be
        /// registered here before IsCnsServiceEnabled resolves it.
        /// </summary>
        private void RegisterRegistryHelpers(SimpleIoc ioc)
        {
            ioc.Register<IRegistryHelper, RegistryHelper>();
            ioc.Register<IWorkspaceRegistryWrapper, WorkspaceRegistryWrapper>();
            ioc.Register<ISfToolsInstallationRegistryWrapper, SfToolsInstallationRegistryWrapper>();
            ioc.Register<IUserProfileContainerHelper, UserProfileContainerHelper>();
            ioc.Register<IEnvironmentHelper, EnvironmentHelper>();
            // The type is qualified with Cbfs.Helpers so that VersionHelper from that namespace is
            // the one bound.
            ioc.Register<IVersionHelper, Cbfs.Helpers.VersionHelper>();
            ioc.Register<IExplorerRegistryWrapper, ExplorerRegistryWrapper>();
            ioc.Register<IAuthRegistryWrapper, AuthRegistryWrapper>();
            ioc.Register<IDriveRegistryWrapper, DriveRegistryWrapper>();
            ioc.Register<IUpdateServiceRegistryWrapper, UpdateServiceRegistryWrapper>();
            ioc.Register<IVelvaNoRegistryWrapper, VelvaNoRegistryWrapper>();
        }

        /// <summary>
        /// Registers option types and the keyed cache options and path providers that
        /// RegisterFileContentService and RegisterSyncMigrationServices look up by key.
        /// </summary>
        private void SetupConfiguration(SimpleIoc ioc)
        {
            ioc.Register<ConnectionOptions>();
            ioc.Register<AnalyticsOptions>();
            ioc.Register<TransferMessageAggregatorOptions>();
            ioc.Register<FileRecoveryOptions>();
            ioc.Register<ItemRelinkerOptions>();
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.CacheCapacityOptions>();
            ioc.Register<RunningFilesOptions>();
            ioc.Register<ExpiredItemsRemovalServiceOptions>();
            // The predicate resolves the non-disposable registry on every call, not now, because
            // that registry is only registered later. A part whose id the registry reports as not
            // disposable returns true, so it is excluded.
            Func<FilePartDescriptor, bool> shouldExclude = (d) => !ioc.GetInstance<INonDisposableContentRegistry>().IsDisposable(d.Id);
            // The read-only and read-write caches each get their own options object under their
            // key, both sharing the same exclusion predicate.
            ioc.Register(() => new MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>(shouldExclude), "roDiskCache");
            ioc.Register(() => new MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>(shouldExclude), "rwDiskCache");
            // The same provider type is registered twice under different keys, each given a fixed
            // string, so the two caches resolve distinct path providers.
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider, ContentCachePathProvider>("roDiskCache")
                .WithParameter(new Func<ISimpleIoc, string>(i => "readonly"));
            ioc.Register<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider, ContentCachePathProvider>("rwDiskCache")
                .WithParameter(new Func<ISimpleIoc, string>(i => "readwrite"));
        }

        /// <summary>
        /// Registers the reporting options, then executes the reporting-registration flag.
        /// </summary>
        private void RegisterReportingService(SimpleIoc ioc)
        {
            ioc.Register<ErrorReportingOptions>();
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("reporting-registration").Execute();
        }

        /// <summary>
        /// Builds the transfer stack: config, workers, and two queues that each own a separate
        /// worker pool.
        /// </summary>
        private void RegisterTransferServices(SimpleIoc ioc)
        {
            // Five concurrent transfers; 8L * 1024 * 1024 is 8,388,608 bytes, with the L suffix
            // making the multiplication long.
            ioc.Register(() => new TransferConfig(maxConcurrentTransfers: 5, lowestMaxPartSize: 8L * 1024 * 1024));

            ioc.Register<ITransferQueueItemFactory, TransferQueueItemFactory>();
            ioc.Register<IFileUploader, FileUploader>();
            ioc.Register<IFileDownloader, FileDownloader>();
            ioc.Register<ITransferer, Transferer>();
            ioc.Register<ITransferExceptionHandler, TransferExceptionHandler>();
            ioc.Register<IWorkerFactory, WorkerFactory>();

            // The general queue sizes its pool from MaxConcurrentTransfers, which is 5 with the
            // config above; the factory runs only when the queue is resolved.
            ioc.Register<ITransferQueue>(() => MakeTransferQueue(ioc, config => config.MaxConcurrentTransfers));
            // The sync queue uses the same builder but takes its worker count from
            // MaxConcurrentSyncDownloads, so the two queues never share workers.
            ioc.Register<ISyncTransferQueue>(() => MakeTransferQueue(ioc, config => config.MaxConcurrentSyncDownloads));
            ioc.Register<IPendingUploadStateDatabase, PendingUploadStateDatabase>();
            ioc.Register<ITransferMessageAggregator, TransferMessageAggregator>();
            ioc.Register<IFileUploaderSettings, MeldaRix.Client.Windows.Ui.Settings.FileUploaderSettings>();
            // Executes the uploader flag after the uploader settings and transfer types it may
            // depend on are registered.
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("uploader-registration").Execute();
        }

        /// <summary>
        /// Creates a fresh worker pool and queue each time it is called. It resolves the item
        /// factory, config, logger, user connection service and messenger, so all of those must be
        /// registered before either queue is resolved.
        /// </summary>
        private TransferQueue MakeTransferQueue(SimpleIoc ioc, Func<TransferConfig, int> getNumberOfWorkers)
        {
            var itemFactory = ioc.GetInstance<ITransferQueueItemFactory>();
            var config = ioc.GetInstance<TransferConfig>();
            // The selector picks which config value sets the pool size; for the general queue that
            // is 5 workers.
            var workerPool = GetTransferWorkerPool(ioc, getNumberOfWorkers(config));
            var logger = ioc.GetInstance<ILogger>();
            var userConnectionService = ioc.GetInstance<IUserConnectionService>();
            var messenger = ioc.GetInstance<IMessenger>();
            return new TransferQueue(itemFactory, workerPool, messenger, userConnectionService, config, logger);
        }

        private WorkerPool<TransferQueueItemTask, TransferStatus> GetTransferWorkerPool(SimpleIoc ioc, int numberOfWorkers)
        {
            var logger = ioc.GetInstance<ILogger>();
            var workerFactory = ioc.GetInstance<IWorkerFactory>();
            // The array is typed by the interface but allocated as TransferWorker[], so
            // GetTransferWorker must return TransferWorker instances. Any other IWorker would
            // throw ArrayTypeMismatchException on assignment. A negative count throws
            // OverflowException here.
            IWorker<TransferQueueItemTask, TransferStatus>[] transferWorkers = new TransferWorker[numberOfWorkers];
            // Creates one worker per slot; a count of 0 leaves the pool with no workers.
            for (var i = 0; i < transferWorkers.Length; i++)
            {
                transferWorkers[i] = workerFactory.GetTransferWorker();
            }

            // The bracketed name labels this pool; both transfer queues share the same label and
            // the default scheduler.
            return new WorkerPool<TransferQueueItemTask, TransferStatus>(logger, "[TQ-WorkerPool]", transferWorkers, ioc.GetInstance<TaskScheduler>());
        }

        /// <summary>
        /// Registers the per-area action classes before IActionService, which combines them.
        /// </summary>
        private void RegisterActionService(SimpleIoc ioc)
        {
            ioc.Register<IAccessControlActions, AccessControlActions>();
            ioc.Register<ICheckInActions, CheckInActions>();
            ioc.Register<IFolderActions, FolderActions>();
            ioc.Register<IItemActions, ItemActions>();

            ioc.Register<IPersonalCloudActions, PersonalCloudActions>();
            ioc.Register<IRightSignatureActions, RightSignatureActions>();
            ioc.Register<IWorkflowActions, WorkflowActions>();
            ioc.Register<IActionService, ActionService>();
        }

        /// <summary>
        /// Binds the database manager and path provider.
        /// </summary>
        private void RegisterDatabaseServices(SimpleIoc ioc)
        {
            ioc.Register<IDbPathProvider, DbPathProvider>();
            ioc.Register<ISFWindowsDatabaseManager, SFWindowsDatabaseManager>();
            // IDatabaseManager forwards to whatever ISFWindowsDatabaseManager resolves to, so both
            // interfaces reach the same manager as the container provides.
            ioc.Register<IDatabaseManager>(() => ioc.GetInstance<ISFWindowsDatabaseManager>());
        }

        /// <summary>
        /// Capability service, store and database are registered after the factory that uses them;
        /// the factory's lambda resolves ICapabilityService only when an ItemCapabilities is
        /// created.
        /// </summary>
        private void RegisterCapabilityCacheService(SimpleIoc ioc)
        {
            // Each ItemCapabilities gets the current capability service plus the object passed to
            // the factory.
            ioc.Register(() => new ItemCapabilities.Factory(obj => new ItemCapabilities(ioc.GetInstance<ICapabilityService>(), obj)));
            ioc.Register<ICapabilityService, CapabilityService>();
            ioc.Register<ICapabilityStore, CapabilityStore>();
            ioc.Register<ICapabilityDatabase, CapabilityDatabase>();
        }

        /// <summary>
        /// Registers the connector auth helper and service as plain type mappings.
        /// </summary>
        private void RegisterConnectorAuthServices(SimpleIoc ioc)
        {
            ioc.Register<IConnectorAuthHelper, ConnectorAuthHelper>();
            ioc.Register<IConnectorAuthService, ConnectorAuthService>();
        }

        /// <summary>
        /// Registers the mount services, executes the mount-point flag, then registers the
        /// filesystem provider and the callback factories.
        /// </summary>
        private void RegisterCallbackServices(SimpleIoc ioc)
        {
            ioc.Register<IFuseService, FuseService>();
            ioc.Register<IMountPointService, MountPointService>();
            ioc.Register<IFileSystemNotifier, FileSystemNotifier>();
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("mount-point-factory-registration").Execute();

            ioc.Register<IFilesystemProvider, FilesystemProvider>();
            ioc.Register<IWinfspCallbackFactory, WinfspCallbackFactory>();
            ioc.Register<IWinfspCallbackHelper, WinfspCallbackHelper>();
            ioc.Register<IWinfspCallbackProviderFactory, WinfspCallbackProviderFactory>();
        }

        private void RegisterEnsClient(SimpleIoc ioc)
        {
            ioc.Register<EnsEventReceiver>();
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("ens-registration").Execute();
            // The method group is passed as a factory, so each ENS interface resolves IEnsService
            // at resolve time, not now.
            ioc.Register<IEnsEventPublisher>(ioc.GetInstance<IEnsService>);
            ioc.Register<IEnsSubscriber>(ioc.GetInstance<IEnsService>);
            ioc.Register<IEnsFspSubscriber>(ioc.GetInstance<IEnsService>);
            ioc.Register<IEnsUserActivitySubscriber>(ioc.GetInstance<IEnsService>);
            ioc.Register<IEnsConnectionService>(ioc.GetInstance<IEnsService>);
        }

        /// <summary>
        /// CNS is enabled exactly when the environment helper reports websocket support.
        /// </summary>
        private bool IsCnsServiceEnabled(SimpleIoc ioc)
        {
            return ioc.GetInstance<IEnvironmentHelper>().SupportsWebsockets;
        }

        /// <summary>
        /// Registers the action factories first, then the context-menu services that combine them.
        /// </summary>
        private void RegisterContextMenuServices(SimpleIoc ioc)
        {
            ioc.Register<IShareActionFactory, ShareActionFactory>();
            ioc.Register<ITransferActionFactory, TransferActionFactory>();
            ioc.Register<IRequestActionFactory, RequestActionFactory>();
            ioc.Register<ISyncActionFactory, SyncActionFactory>();
            ioc.Register<ICheckinCheckoutActionFactory, CheckinCheckoutActionFactory>();
            ioc.Register<IContextMenuActionFactory, ContextMenuActionFactory>();
            ioc.Register<IContextMenuService, ContextMenuService>();
            ioc.Register<IContextMenuActionService, ContextMenuActionService>();
            ioc.Register<IContextMenuPermissionService, ContextMenuPermissionService>();
            ioc.Register<IContextMenuActionHandler, ContextMenuActionHandler>();
        }

        /// <summary>
        /// The delta-token database is registered in both branches; only the store and the
        /// subscriber switch between active and disabled.
        /// </summary>
        private void RegisterCnsClient(SimpleIoc ioc)
        {
            ioc.Register<IDeltaTokenDatabase, DeltaTokenDatabase>();

            // With websockets, the full client stack including the factory and wrapper is
            // registered; without them, only disabled store and subscriber types are bound.
            if (IsCnsServiceEnabled(ioc))
            {
                ioc.Register<IDeltaTokenStore, DeltaTokenStore>();
                ioc.Register<ICnsClientFactory, CnsClientFactory>();
                ioc.Register<ICnsClientsWrapper, CnsClientsWrapper>();
                ioc.Register<ICnsSubscriber, CnsSubscriber>();
            }
            else
            {
                ioc.Register<IDeltaTokenStore, DeltaTokenStoreDisabled>();
                ioc.Register<ICnsSubscriber, CnsSubscriberDisabled>();
            }

            // The publisher is the resolved subscriber seen through an as cast, so if that
            // subscriber does not implement ICnsEventPublisher this resolves to null instead of
            // throwing.
            ioc.Register<ICnsEventPublisher>(() => ioc.GetInstance<ICnsSubscriber>() as ICnsEventPublisher);

            // The event receiver is registered in both cases after the branch.
            ioc.Register<ICnsEventReceiver, CnsEventReceiver>();
        }

        /// <summary>
        /// Registers settings, device id and driver settings providers; these come before later
        /// eager resolutions that may read settings.
        /// </summary>
        private void RegisterSettingsProvider(SimpleIoc ioc)
        {
            ioc.Register<ISettingsProvider, SettingsProvider>();
            ioc.Register<IDeviceIdProvider, DeviceIdProvider>();
            ioc.Register<IDriverSettingsProvider, DriverSettingsProvider>();
        }

        /// <summary>
        /// Registers the connection service and its proxy and capability helpers; the service is
        /// started later in RegisterServices.
        /// </summary>
        private void RegisterConnectionService(SimpleIoc ioc)
        {
            ioc.Register<IProxyAuthHandler, ProxyAuthHandler>();
            ioc.Register<IDefaultConnectionCapabilities, DefaultConnectionCapabilities>();
            ioc.Register<IConnectionService, ConnectionService>();
            ioc.Register<IUserConnectionService, UserConnectionService>();
        }

        /// <summary>
        /// Builds the keyed content-cache chains. The read-write chain uses rwDiskCache for the
        /// buffer factory, LRU, part cache and path provider. The mmroDiskCache part cache pairs a
        /// pooled buffer factory with the read-only LRU and path provider.
        /// </summary>
        private void RegisterFileContentService(SimpleIoc ioc)
        {
            ioc.Register<IFilePartCalculator, FilePartCalculator>();

            // The plain buffer factory is registered only under rwDiskCache.
            ioc.Register<IFileBufferFactory, FileBufferFactory>("rwDiskCache");
            // Each LRU is an ExcludableLruCache whose options are looked up by the same key, so
            // each gets the exclusion predicate from SetupConfiguration.
            ioc.Register<ILruCache<FilePartDescriptor, FilePart>, ExcludableLruCache<FilePartDescriptor, FilePart>>("roDiskCache")
                .WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>>("roDiskCache")));
            ioc.Register<ILruCache<FilePartDescriptor, FilePart>, ExcludableLruCache<FilePartDescriptor, FilePart>>("rwDiskCache")
                .WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.LruCacheOptions<FilePartDescriptor>>("rwDiskCache")));
            // The read-write persisted cache receives its LRU, path provider and buffer factory
            // all resolved under rwDiskCache.
            ioc.Register<IFilePartCache, PersistedFilePartCache>("rwDiskCache")
                .WithParameter(new Func<ISimpleIoc, ILruCache<FilePartDescriptor, FilePart>>(i => i.GetInstance<ILruCache<FilePartDescriptor, FilePart>>("rwDiskCache")))
                .WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>("rwDiskCache")))
                .WithParameter(new Func<ISimpleIoc, IFileBufferFactory>(i => i.GetInstance<IFileBufferFactory>("rwDiskCache")));
            // Capacity is measured against the read-write path provider.
            ioc.Register<IContentCacheCapacity, ContentCacheCapacity>().WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>("rwDiskCache")));

            // The pooled buffer factory exists only under mmroDiskCache, which has no LRU or path
            // provider of its own.
            ioc.Register<IFileBufferFactory, PooledFileBufferFactory>("mmroDiskCache");
            // Reuses the roDiskCache LRU and path provider, so read-only parts share that cache's
            // eviction and directory.
            ioc.Register<IFilePartCache, PersistedFilePartCache>("mmroDiskCache")
                .WithParameter(new Func<ISimpleIoc, ILruCache<FilePartDescriptor, FilePart>>(i => i.GetInstance<ILruCache<FilePartDescriptor, FilePart>>("roDiskCache")))
                .WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>("roDiskCache")))
                .WithParameter(new Func<ISimpleIoc, IFileBufferFactory>(i => i.GetInstance<IFileBufferFactory>("mmroDiskCache")));

            ioc.Register<IReadonlyFileContentService, ReadonlyFileContentService>();
            // The main content service is bound to the read-write part cache and path provider by
            // explicit parameters.
            ioc.Register<IFileContentService, FileContentService>()
                .WithParameter(new Func<ISimpleIoc, IFilePartCache>(i => i.GetInstance<IFilePartCache>("rwDiskCache")))
                .WithParameter(new Func<ISimpleIoc,MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(i =>i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>("rwDiskCache")));

            ioc.Register<IContentCacheMigrationHelper, ContentCacheMigrationHelper>();
        }

        /// <summary>
        /// Executes the client config flag, registers the client and token types, then builds the
        /// OAuth service immediately.
        /// </summary>
        private void RegisterMeldaRixClient(SimpleIoc ioc)
        {
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("sfclient-config-factory-registration").Execute();
            ioc.Register<ICurrentTokenWrapper, CurrentTokenWrapper>();
            ioc.Register<IApiCallHeaders, ApiCallHeaders>();
            ioc.Register<IOAuthServiceFactory, OAuthServiceFactory>();
            ioc.Register<ITokenRefresher, TokenRefresher>();
            ioc.Register<ISfWindowsMeldaRixClient, SFWindowsMeldaRixClient>();
            // Both client interfaces forward to the single ISfWindowsMeldaRixClient instance, so
            // headers and tokens set through one are seen through the other.
            ioc.Register<Api.Client.IMeldaRixClient>(ioc.GetInstance<ISfWindowsMeldaRixClient>);
            ioc.Register<Api.Client.IInternalMeldaRixClient>(ioc.GetInstance<ISfWindowsMeldaRixClient>);
            // The request executor is registered after the client interfaces it sits beside.
            ioc.Register<Api.Client.Requests.Executors.IRequestExecutor, RequestExecutor>();

            // The config object is built once here and shared by the registration below and the
            // OAuth service, so both see the same values.
            var config = new AppConfig(
                oAuthClientId: "YOUR_OAUTH_CLIENT_ID",
                oAuthClientSecret: "YOUR_OAUTH_CLIENT_SECRET",
                connectors: ConnectorGroups.KnownConnectors,
                cbfsAppName: "VelvaNo.exe",
                displayName: "VelvaNo",
                appFolderName: Globals.AppName,
                rememberLoginDetails: true);

            // The factory returns this one config instance on every resolve.
            ioc.Register(() => config);

            // The OAuth service is built directly and resolves IMeldaRixClient now. This forces
            // the client to be built during registration, so its dependencies must already be
            // registered.
            var oAuthService = new Api.Client.Security.Authentication.OAuth2.OAuthService(ioc.GetInstance<Api.Client.IMeldaRixClient>(), config.OAuthClientId, config.OAuthClientSecret);
            // Registered under the OAuth interface by cast, returning the single service built
            // above.
            ioc.Register(() => (Api.Client.Security.Authentication.OAuth2.IOAuthService)oAuthService);
        }

        /// <summary>
        /// Holds database registrations needed before the rest of startup; here that is only the
        /// exception database.
        /// </summary>
        private void RegisterDatabases(SimpleIoc ioc)
        {
            ioc.Register<IExceptionDatabase, ExceptionDatabase>();
        }

        /// <summary>
        /// Registers WebView2, executes its flag, then registers the token providers, workspace
        /// wrappers and login service.
        /// </summary>
        private void RegisterLoginServices(SimpleIoc ioc)
        {
            ioc.Register<IWebView2Service, WebView2Service>();
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("webview2-registration").Execute();
            ioc.Register<ISamlAuthentication, SamlAuthentication>();
            ioc.Register<ISamlAuthTokenProvider, SamlAuthTokenProvider>();
            ioc.Register<IVdaAuthTokenProvider, VdaAuthTokenProvider>();
            ioc.Register<Obrotro.Workspace.Client.SDK.ICWAWorkspaceApp, Obrotro.Workspace.Client.SDK.CWAWorkspaceApp>();
            ioc.Register<IWorkspaceApp, WorkspaceApp>();
            ioc.Register<IWorkspaceAuthTokenProvider, WorkspaceAuthTokenProvider>();
            ioc.Register<IWebPopAuthTokenProvider, WebPopAuthTokenProvider>();
            ioc.Register<IMeldaRixCredentialsProvider, MeldaRixCredentialsProvider>();
            ioc.Register<ICredentialsAuthTokenProvider, CredentialsAuthTokenProvider>();
            ioc.Register<IOAuthTokenProvider, OAuthTokenProvider>();
            ioc.Register<IRemoteWipeService, RemoteWipeService>();
            ioc.Register<ILoginService, LoginService>();
            ioc.Register<ISfWindowsApp, SfWindowsApp>();
            ioc.Register<ICustomSharedKeyService, CustomSharedKeyService>();
            ioc.Register<IAppUsagePermissionService, AppUsagePermissionService>();
        }

        /// <summary>
        /// Registers sync actions, the badge, reason and state deciders, the crawl types and the
        /// sync service.
        /// </summary>
        private void RegisterSyncServices(SimpleIoc ioc)
        {
            ioc.Register<ISyncActions, SyncActions>();

            ioc.Register<ISyncBadgeDecider, SyncBadgeDecider>();
            ioc.Register<ISyncReasonDecider, SyncReasonDecider>();
            ioc.Register<ISyncStateDecider, SyncStateDecider>();

            ioc.Register<ICrawlItemService, CrawlItemService>();
            ioc.Register<ISyncCrawlFactory, SyncCrawlFactory>();
            ioc.Register<ISyncCrawlService, SyncCrawlService>();

            ioc.Register<ISyncService, SyncService>();
        }

        /// <summary>
        /// Registers quota polling and deciders. The default client capabilities object is
        /// registered through a factory by its concrete type.
        /// </summary>
        private void RegisterHardQuotaServices(SimpleIoc ioc)
        {
            ioc.Register<IHardQuotaPoller, HardQuotaPoller>();
            ioc.Register<IHardQuotaService, HardQuotaService>();
            ioc.Register<IHardQuotaExceptionDecider, HardQuotaExceptionDecider>();
            ioc.Register(() => DefaultClientCapabilities.Default);
            // The quota blacklist is what the container returns for IContextMenuActionBlacklist.
            ioc.Register<IContextMenuActionBlacklist, HardQuotaActionBlacklist>();
            ioc.Register<IHardQuotaPermissionService, HardQuotaPermissionService>();
            ioc.Register<IUserOverQuotaDecider, UserOverQuotaDecider>();
        }

        /// <summary>
        /// Registers remote action config, storage, queue, worker pool and scheduler.
        /// </summary>
        private void RegisterRemoteActionService(SimpleIoc ioc)
        {
            ioc.Register<IActionConfig, ActionConfig>();
            ioc.Register<IRemoteActionsConfig, RemoteActionsConfig>();
            ioc.Register<IRemoteActionStore, RemoteActionStore>();
            ioc.Register<IRemoteActionQueue, ForestActionQueue>();
            // The pool size is MaxInProgressActions from the resolved config. Enumerable.Range
            // throws ArgumentOutOfRangeException if that is negative, and Select is lazy, so
            // workers are created when the pool enumerates the sequence.
            ioc.Register<IWorkerPool<IRemoteAction, RemoteActionResult>>(() => new WorkerPool<IRemoteAction, RemoteActionResult>(ioc.GetInstance<ILogger>(), "[ForestActionScheduler-WorkerPool]", Enumerable.Range(0, ioc.GetInstance<IRemoteActionsConfig>().MaxInProgressActions)
                .Select(_ => new RemoteActionWorker()), ioc.GetInstance<TaskScheduler>()));
            ioc.Register<IRemoteActionScheduler, ForestActionScheduler>();
            ioc.Register<IRemoteActionFactory, RemoteActionFactory>();
            ioc.Register<IPendingActionService, RemoteActionService>();
            ioc.Register<IPendingActionDatabase, PendingActionDatabase>();
            ioc.Register<IFailedActionService, FailedActionService>();
        }
        private void RegisterAnalyticsService(SimpleIoc ioc)
        {
            // The actual analytics service implementation is a stub implementation.
            ioc.Register<IAnalyticsService, MeldaRixAnalyticsServiceStub>();
        }

        /// <summary>
        /// The policy value wins when set. With no policy, the crawler is enabled unless IsXenApp
        /// is true. For example, policy true enables it even there, and no policy with IsXenApp
        /// true disables it.
        /// </summary>
        private bool IsRefreshCrawlerEnabled(SimpleIoc ioc)
        {
            var result = ioc.GetInstance<IGpoService>().PrefetchMetadata;
            return result ?? !RuntimeEnvironment.IsXenApp;
        }

        /// <summary>
        /// The crawler config follows IsXenApp only and ignores group policy.
        /// </summary>
        private CrawlerConfig GetCrawlerConfig()
        {
            if (!RuntimeEnvironment.IsXenApp)
            {
                return CrawlerConfig.Default;
            }
            else
            {
                return CrawlerConfig.XenApp;
            }
        }

        /// <summary>
        /// Registers folder refresh types, then picks the crawler implementation from
        /// IsRefreshCrawlerEnabled at registration.
        /// </summary>
        private void RegisterRefreshService(SimpleIoc ioc)
        {
            ioc.Register<ILockedFolderFactory, LockedFolderFactory>();
            ioc.Register<IFolderRefresher, FolderRefresher>();
            ioc.Register<IRefreshExecutionFactory, RefreshExecutionFactory>();
            ioc.Register<IRefreshQueueFactory, RefreshQueueFactory>();
            ioc.Register<IRefreshService, RefreshService>();
            ioc.Register<IRefreshDecider, RefreshDecider>();
            // The method group runs at resolve time, so the crawler config reflects IsXenApp when
            // first resolved.
            ioc.Register(GetCrawlerConfig);

            // When disabled, only the disabled crawler is bound, and CrawlState and the folder
            // crawler factory are not registered at all.
            if (!IsRefreshCrawlerEnabled(ioc))
            {
                ioc.Register<IRefreshCrawler, RefreshCrawlerDisabled>();
            }
            else
            {
                // CrawlState is registered as its own concrete type.
                ioc.Register<CrawlState, CrawlState>();
                ioc.Register<IFolderCrawlerFactory, FolderCrawlerFactory>();
                ioc.Register<IRefreshCrawler, RefreshPriorityCrawler>();
            }
        }

        /// <summary>
        /// Registers the directory entry and local item layers; the directory entry store comes
        /// from its factory at resolve time.
        /// </summary>
        private void RegisterLocalItemService(SimpleIoc ioc)
        {
            ioc.Register<IDirectoryEntryDatabase, DirectoryEntryDatabase>();
            ioc.Register<IDirectoryEntryStoreFactory, DirectoryEntryStoreFactory>();
            ioc.Register<IDirectoryEntryStore>(() => ioc.GetInstance<IDirectoryEntryStoreFactory>().GetDirectoryEntryStore());

            ioc.Register<IItemDbSessionFactory, ItemDbSessionFactory>();
            ioc.Register<ILocalItemDatabase, LocalItemDatabase>();

            ioc.Register<ILocalItemStore, LocalItemStore>();
            ioc.Register<ILocalItemService, LocalItemService>();
            // Both extra interfaces come from as casts on the resolved ILocalItemService, so
            // either resolves to null if that implementation does not implement it.
            ioc.Register(() => ioc.GetInstance<ILocalItemService>() as ILockedLocalItemService);
            ioc.Register<ILocalItemEvictionService>(() => ioc.GetInstance<ILocalItemService>() as ILocalItemEvictionService);
        }

        private void RegisterRemoteItemService(SimpleIoc ioc)
        {
            // DbRemoteItemStore is registered as the remote item database.
            ioc.Register<IRemoteItemDatabase, DbRemoteItemStore>();
            // The hard cast throws InvalidCastException if IRemoteItemDatabase is ever bound to
            // another type.
            ioc.Register<IRemoteItemStore>(() => (DbRemoteItemStore)ioc.GetInstance<IRemoteItemDatabase>());
            ioc.Register<ILastKnownRemoteItemService, LastKnownRemoteItemService>();
        }

        /// <summary>
        /// Registers eviction config, queue, action factory and service.
        /// </summary>
        private void RegisterEvictionService(SimpleIoc ioc)
        {
            ioc.Register(() => EvictionConfig.Default);
            ioc.Register<IEvictionActionQueue, EvictionActionQueue>();
            ioc.Register<Cbfs.Eviction.Actions.IEvictionActionFactory, Cbfs.Eviction.Actions.EvictionActionFactory>();
            ioc.Register<IEvictionService, EvictionService>();
        }

        /// <summary>
        /// Registers the vacuum service with its size, fragmentation and row-size helpers and its
        /// config.
        /// </summary>
        private void RegisterDbVacuumService(SimpleIoc ioc)
        {
            ioc.Register<IDbVacuumService, DbVacuumService>();
            ioc.Register<IDatabaseVacuumHelper, DatabaseVacuumHelper>();
            ioc.Register<IDbItemsSizeCalculator, DbItemsSizeCalculator>();
            ioc.Register<IDbRowSizeApproximation, DbRowSizeApproximation>();
            ioc.Register<VacuumConfig>();
            ioc.Register<IDbFragmentationCalculator, DbFragmentationCalculator>();
        }

        /// <summary>
        /// Registers one failure handler per remote operation, then the general action failure
        /// handler.
        /// </summary>
        private void RegisterFailureHandlers(SimpleIoc ioc)
        {
            ioc.Register<IRemoteDeleteFailureHandler, RemoteDeleteFailureHandler>();
            ioc.Register<IUploadFailureHandler, UploadFailureHandler>();
            ioc.Register<IRemoteMoveFailureHandler, RemoteMoveFailureHandler>();
            ioc.Register<IRemoteRenameFailureHandler, RemoteRenameFailureHandler>();
            ioc.Register<IRemoteCreateFolderFailureHandler, RemoteCreateFolderFailureHandler>();
            ioc.Register<IActionFailureHandler, ActionFailureHandler>();
        }

        /// <summary>
        /// Registers the conflict database, detection, listener, resolution service, window and
        /// view-model factory, and message decider.
        /// </summary>
        private void RegisterConflictDetectionService(SimpleIoc ioc)
        {
            ioc.Register<IConflictedFilesDatabase, ConflictedFilesDatabase>();
            ioc.Register<IConflictHandlingRequirement, ConflictHandlingRequirementFilesFolders>();
            ioc.Register<IConflictDetectionService, ConflictDetectionService>();
            ioc.Register<IConflictResolutionListener, ConflictResolutionListener>();
            ioc.Register<IConflictResolutionService, ConflictResolutionService>();
            ioc.Register<IConflictResolutionWindowManager, ConflictResolutionWindowManager>();
            ioc.Register<ViewModels.ConflictResolution.IConflictResolutionViewModelFactory, ViewModels.ConflictResolution.ConflictResolutionViewModelFactory>();
            ioc.Register<IAutoConflictResolutionService, AutoConflictResolutionService>();
            ioc.Register<IConflictMessageDecider, ConflictMessageDecider>();
        }

        /// <summary>
        /// A mode from group policy enables the real service with that mode; no mode binds the
        /// disabled service.
        /// </summary>
        private void RegisterAutoCheckOutService(SimpleIoc ioc)
        {
            var autoCheckOutMode = GetAutoCheckOutMode(ioc);
            if (autoCheckOutMode.HasValue)
            {
                // The mode value is captured now and passed as a constructor parameter on each
                // resolve.
                ioc.Register<IAutoCheckOutService, AutoCheckOutService>()
                    .WithParameter(_ => autoCheckOutMode.Value);
            }
            else
            {
                ioc.Register<IAutoCheckOutService, AutoCheckOutServiceDisabled>();
            }
        }

        /// <summary>
        /// Executes both crash-related flags in order, after the services registered before this
        /// call.
        /// </summary>
        private void RegisterUnhandledCrashReportServices(SimpleIoc ioc)
        {
            var registry = ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>();
            registry.Get<FluentFlags.FeatureFlag>("crash-reporting-registration").Execute();
            registry.Get<FluentFlags.FeatureFlag>("crash-log-collection-registration").Execute();
        }

        /// <summary>
        /// Returns the nullable mode straight from the GPO service; null means no policy set.
        /// </summary>
        private AutoCheckOutMode? GetAutoCheckOutMode(SimpleIoc ioc)
        {
            return ioc.GetInstance<IGpoService>().AutoCheckOutMode;
        }

        /// <summary>
        /// Execution of the flag is the only registration step for the add-in IPC.
        /// </summary>
        private void RegisterAddInIpc(SimpleIoc ioc)
        {
            ioc.GetInstance<FluentFlags.IReadOnlyFlagRegistry<string>>().Get<FluentFlags.FeatureFlag>("office-addin-registration").Execute();
        }

        /// <summary>
        /// The services that run while a session does: the app state service starts them when the
        /// session begins (SfWindowsApp.HandleLoginSuccess) and stops them, last first, at exit.
        /// Each is resolved only then; the Explorer listener comes last, so a pipe that cannot be
        /// opened stops none of the others.
        /// </summary>
        private void RegisterSessionServices(SimpleIoc ioc)
        {
            // Resolves the app state service now; it must be registered above and its own
            // dependencies must already exist.
            var appStateService = ioc.GetInstance<IAppStateService>();
            appStateService.AddService(() => ioc.GetInstance<IMessageAggregatorService>().Start(), () => ioc.GetInstance<IMessageAggregatorService>().Stop());
            appStateService.AddService(() => ioc.GetInstance<ITransferMessageAggregator>().Start(), () => ioc.GetInstance<ITransferMessageAggregator>().Stop());
            appStateService.AddService(() => ioc.GetInstance<IConflictResolutionListener>().Start(), () => ioc.GetInstance<IConflictResolutionListener>().Stop());
            appStateService.AddService(() => ioc.GetInstance<IAutoCheckOutService>().Start(), () => ioc.GetInstance<IAutoCheckOutService>().Stop());
            appStateService.AddService(() => ioc.GetInstance<IAddinIpcConnectionEstablisher>().Start(), () => ioc.GetInstance<IAddinIpcConnectionEstablisher>().Stop());
            appStateService.AddService(() => ioc.GetInstance<IContextMenuService>().Start(), () => ioc.GetInstance<IContextMenuService>().Stop());
        }

        /// <summary>
        /// Registers communication with the files service, the sync uninstaller and the update
        /// request service.
        /// </summary>
        private void RegisterWindowsServiceRelatedServices(SimpleIoc ioc)
        {
            ioc.Register<IFilesServiceCommunicator, FilesServiceCommunicator>();
            ioc.Register<ISyncUninstaller, SyncUninstaller>();
            ioc.Register<IAppUpdateRequestService, AppUpdateRequestService>();
        }

        /// <summary>
        /// Registers the sync migration services, from database and registry access to analysis,
        /// copying and exit handling.
        /// </summary>
        private void RegisterSyncMigrationServices(SimpleIoc ioc)
        {
            ioc.Register<ISyncMigrationModeServiceManager, SyncMigrationModeServiceManager>();
            ioc.Register<ISyncMigrationDatabase, SyncMigrationDatabase>();
            ioc.Register<ISyncMigrationItemStore, SyncMigrationItemStore>();
            ioc.Register<ISyncMigrationItemService, SyncMigrationItemService>();
            ioc.Register<ISyncRegistryProvider, SyncRegistryProvider>();
            ioc.Register<ISyncDbPathProvider, SyncDbPathProvider>();
            ioc.Register<IEligibilityValidatorService, EligibilityValidatorService>();
            ioc.Register<IAncestorBuilder, AncestorBuilder>();
            ioc.Register<ISyncDbWrapper, SyncDbWrapper>();
            ioc.Register<ISyncRootFolderFetcher, SyncRootFolderFetcher>();
            ioc.Register<ISyncMigrationSettings, SyncMigrationSettings>();
            ioc.Register<ISyncMigrationService, SyncMigrationService>();
            ioc.Register<IResultViewModelFactory, ResultViewModelFactory>();
            ioc.Register<ISyncContentCopier, SyncContentCopier>();
            ioc.Register<ISyncItemInfoProvider, SyncItemInfoProvider>();
            // The pre-migration analyzer gets the read-write cache path provider by key, the same
            // one the main content service uses.
            ioc.Register<IPreMigrationAnalyzer, PreMigrationAnalyzer>()
                .WithParameter(new Func<ISimpleIoc, MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>(i => i.GetInstance<MeldaRix.Client.Windows.Cbfs.Configuration.Cache.IContentCachePathProvider>("rwDiskCache")));
            ioc.Register<ISyncedStateSetter, SyncedStateSetter>();
            ioc.Register<ISyncItemsMigrator, SyncItemsMigrator>();
            ioc.Register<ISecureEventWaitHandleManager, SecureEventWaitHandleManager>();
            ioc.Register<ISyncAppExitHelper, SyncAppExitHelper>();
            ioc.Register<ISyncRootManager, SyncRootManager>();
            ioc.Register<ISyncMigrationAnalyticsService, SyncMigrationAnalyticsService>();
        }

        /// <summary>
        /// Registers the item share service last among the area helpers before the cyclic
        /// dependency handler.
        /// </summary>
        private void RegisterItemShareService(SimpleIoc ioc)
        {
            ioc.Register<IItemShareService, ItemShareService>();
        }
    }
}

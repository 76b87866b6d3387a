/*
 * Backs the Windows settings screen. It loads the startup, beta-feature, offline-sync and
 * conflict-resolution settings, writes them back through the registry helper and related services,
 * and exposes commands for reset, logout, freeing disk space, vacuuming databases and managing the
 * sync selection. The constructor only sets defaults and builds commands, so LoadAsync must run
 * before the screen shows stored values. Several commands end in the lazily resolved
 * ISfWindowsApp, which logs out or restarts the app without the caller awaiting it. Beta-feature
 * toggling is two-step: the value seen at load is remembered so a cancel can restore and save it,
 * while a confirm restarts the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AutoNotifier;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsSettingsViewModel : SettingsViewModel
    {
        private readonly Lazy<ISfWindowsApp> currentAppLazy;
        private readonly IConnectionService connectionService;
        private readonly IBetaFeaturesService betaFeaturesService;
        private readonly IFileContentService fileContentService;
        private readonly IDbVacuumService dbVacuumService;
        private readonly IAppConfigSettingsProvider appConfigSettings;
        private readonly IFolderTreeViewModelFactory folderTreeViewModelFactory;
        private readonly IFeaturePermissionService featurePermissionService;
        private readonly ILogger logger;
        private readonly DiskUsageViewModel diskUsageViewModel;
        private readonly IVelvaNoRegistryWrapper registryHelper;
        /// <summary>
        /// Holds the beta-feature value captured by SetBetaFeaturesVisibility. The cancel command
        /// copies it back into BetaFeaturesEnabledByUser.
        /// </summary>
        internal bool BetaFeaturesPrevToggleValue;
        private readonly IAutoConflictResolutionService autoConflictResolutionService;
        /// <summary>
        /// Filled once in the constructor with every FileConflictResolutionType value, giving the
        /// choices for CurrentConflictResolutionOption.
        /// </summary>
        public List<FileConflictResolutionType> ConflictResolutionOptions { get; } = new List<FileConflictResolutionType>();
        private readonly IReadOnlyFlagRegistry<string> flagRegistry;

        public SfWindowsSettingsViewModel(
            IAppService appService,
            GalaSoft.MvvmLight.Messaging.IMessenger messenger,
            ICredentialStorageProvider credentialStorage,
            ILocalUserService localUserService,
            IUIDispatcherService dispatcherService,
            IFuseSettingsViewModel fuseSettings,
            Lazy<ISfWindowsApp> currentAppLazy,
            IConnectionService connectionService,
            IBetaFeaturesService betaFeaturesService,
            IFileContentService fileContentService,
            IDbVacuumService dbVacuumService,
            IAppConfigSettingsProvider appConfigSettings,
            IFolderTreeViewModelFactory folderTreeViewModelFactory,
            IFeaturePermissionService featurePermissionService,
            ILogger logger,
            DiskUsageViewModel diskUsageViewModel,
            SyncSelectionViewModel syncSizeViewModel,
            IVelvaNoRegistryWrapper registryHelper,
            IIdentityService identityService,
            IAutoConflictResolutionService autoConflictResolutionService,
            IReadOnlyFlagRegistry<string> flagRegistry)
            : base(
                appService,
                messenger,
                credentialStorage,
                localUserService,
                dispatcherService,
                identityService
            )
        {
            this.currentAppLazy = currentAppLazy;
            this.connectionService = connectionService;
            this.betaFeaturesService = betaFeaturesService;
            this.fileContentService = fileContentService;
            this.dbVacuumService = dbVacuumService;
            this.appConfigSettings = appConfigSettings;
            this.folderTreeViewModelFactory = folderTreeViewModelFactory;
            this.featurePermissionService = featurePermissionService;
            this.logger = logger;
            this.diskUsageViewModel = diskUsageViewModel;
            SyncSelectionViewModel = syncSizeViewModel;
            this.registryHelper = registryHelper;
            this.autoConflictResolutionService = autoConflictResolutionService;
            this.flagRegistry = flagRegistry;
            FuseSettings = fuseSettings;
            // Only a default. LoadAsync replaces it with the value read from the registry.
            LaunchOnStartup = false;

            // Enum.GetValues returns the defined values sorted by their underlying numbers, so the
            // options appear in that order rather than source order.
            LinqExtensions.AddRange(ConflictResolutionOptions,Enum.GetValues(typeof(FileConflictResolutionType)).Cast<FileConflictResolutionType>());
          
            ResetCommand = new AsyncRelayCommand(ExecuteResetCommand);
            LogoutCommand = new RelayCommand<LogoutReason>(ExecuteLogoutCommand);
            UpdateBetaFeaturesSettingsCommand = new RelayCommand(ExecuteUpdateBetaFeaturesSettingCommand);
            CancelBetaFeaturesToggleCommand = new RelayCommand(ExecuteCancelBetaFeaturesToggleCommand);
            ManageSyncCommand = new RelayCommand(ExecuteManageSyncCommand);
        }

        /// <summary>
        /// The base settings load first, then the Windows-specific values, then the sync selection
        /// last, after ShowOfflineSyncSettings has been decided.
        /// </summary>
        public override async Task LoadAsync()
        {
            await base.LoadAsync();

            // The startup flag is read through a static VelvaNoRegistryWrapper call, but saving
            // goes through the injected registryHelper in UpdateLocalUserProperties.
            LaunchOnStartup = VelvaNoRegistryWrapper.ShouldLaunchOnStartup();
            SetBetaFeaturesVisibility();
            FuseSettings.Load();

            // Raised explicitly so that bindings refresh with the values loaded above.
            RaisePropertyChanged(nameof(Email));
            RaisePropertyChanged(nameof(BetaFeaturesEnabledByUser));

            // The offline-sync section is shown only when the feature permission service reports
            // that sync is enabled.
            ShowOfflineSyncSettings = featurePermissionService.IsSyncEnabled;
            await SyncSelectionViewModel.LoadAsync();
        }

        /// <summary>
        /// Reads the user's own choice and whether an admin allows toggling. It then snapshots the
        /// user's choice, which ExecuteCancelBetaFeaturesToggleCommand restores.
        /// </summary>
        private void SetBetaFeaturesVisibility()
        {
            BetaFeaturesEnabledByUser = betaFeaturesService.IsBetaFeaturesEnabledByUser();
            CanUserToggleBetaFeatures = betaFeaturesService.IsBetaFeaturesEnabledByAdmin();
            BetaFeaturesPrevToggleValue = BetaFeaturesEnabledByUser;
        }

        /// <summary>
        /// Persists the base properties first, then writes the startup flag to the registry, then
        /// saves the fuse settings.
        /// </summary>
        public override void UpdateLocalUserProperties()
        {
            base.UpdateLocalUserProperties();
            registryHelper.SetLaunchOnStartup(LaunchOnStartup);
            FuseSettings.UpdateLocalUserProperties();
        }

        /// <summary>
        /// Raised by ExecuteFreeDiskSpaceCommand with the number of bytes freed and whether a
        /// manual vacuum is supported. Subscribers decide what to show.
        /// </summary>
        public event Action<DisposableContentFreedEventArgs> DisposableContentFreed; 

        /// <summary>
        /// The app object is resolved from the Lazy on first access, not at construction time.
        /// </summary>
        private ISfWindowsApp CurrentApp => currentAppLazy.Value;

        [AutoNotifierChanged(nameof(OnLaunchOnStartupChanged))]
        public bool LaunchOnStartup { get; set; }

        /// <summary>
        /// Changed only by ResetApp, and stays true while the awaited logout runs.
        /// </summary>
        public bool IsResetting { get; private set; }

        /// <summary>
        /// True whenever the config holds an AutomationMode key, whatever value that key has.
        /// </summary>
        public bool IsAutomationModeEnabled => appConfigSettings.ContainsKey<object>("AutomationMode");

        [AutoNotifierChanged(nameof(SimulateOfflineModeChanged))]
        [PropertyChanged.OnChangedMethod(nameof(SimulateOfflineModeChanged))]
        public bool SimulateOfflineMode { get; set; }

        public bool BetaFeaturesEnabledByUser { get; set; }

        public bool CanUserToggleBetaFeatures { get; set; }

        /// <summary>
        /// The flag is fetched from the registry and executed on every read of this property.
        /// </summary>
        public Visibility MessageOptionsVisibility =>
            flagRegistry.Get<FeatureFlag<Visibility>>("share-options-in-settings-visibility")
                .Execute();

        public ICommand ResetCommand { get; }

        public RelayCommand<LogoutReason> LogoutCommand { get; }

        public ICommand UpdateBetaFeaturesSettingsCommand { get; }

        public ICommand CancelBetaFeaturesToggleCommand { get; }

        [AutoCommand]
        public RelayCommand FreeDiskSpaceCommand => freeDiskSpaceCommand ?? (freeDiskSpaceCommand = new RelayCommand(async () => await ExecuteFreeDiskSpaceCommand()));
        private RelayCommand freeDiskSpaceCommand;

        [AutoCommand]
        public RelayCommand VacuumDatabasesCommand => vacuumDatabasesCommand ?? (vacuumDatabasesCommand = new RelayCommand(ExecuteVacuumDatabasesCommand));
        private RelayCommand vacuumDatabasesCommand;

        [AutoCommand]
        public RelayCommand FreeSpaceLearnMoreLinkCommand => learnMoreLinkCommand ?? (learnMoreLinkCommand = new RelayCommand(ExecuteFreeSpaceLearnMoreLinkCommand));
        private RelayCommand learnMoreLinkCommand;

        public RelayCommand ManageSyncCommand { get; }

        public SyncSelectionViewModel SyncSelectionViewModel { get; private set; }

        public bool ShowOfflineSyncSettings { get; private set; }

        public IFuseSettingsViewModel FuseSettings { get; }

        /// <summary>
        /// Has no backing field: reads and writes go straight to the conflict resolution service,
        /// and the setter itself raises no change notification.
        /// </summary>
        public FileConflictResolutionType CurrentConflictResolutionOption {
            get => autoConflictResolutionService.ConfliguredResolutionType;
            set => autoConflictResolutionService.ConfliguredResolutionType = value;
        }

        private async Task ExecuteResetCommand()
        {
            var confirmationDialog = new ResetAppConfirmationDialog();
            // The dialog is owned by the existing settings window. ResetApp runs only if the
            // dialog's ResetApp flag is set once ShowDialog returns.
            WindowManager.ShowDialog(() => confirmationDialog, owner: WindowManager.GetExisting<SettingsWindow>());
            if (confirmationDialog.ResetApp)
                await ResetApp();
        }

        private void ExecuteManageSyncCommand()
        {
            // Builds the tree from the synthetic root folder that GetRootFolder returns.
            var folderTreeViewModel = folderTreeViewModelFactory.GetViewModel(GetRootFolder(), false);

            // Showing the window may be deferred onto the UI thread, so the analytics event below
            // can be sent before the window appears.
            DispatcherService.CheckBeginInvokeOnUI(() =>
                WindowManager.Show(() => new FolderTreeWindow(folderTreeViewModel, diskUsageViewModel,
                    SyncSelectionViewModel)));

            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetManageSyncOpenedAction());
        }

        /// <summary>
        /// Order matters here. UI and fuse settings are reset before logout, IsResetting covers the
        /// whole awaited logout, and the tray confirmation is sent only after logout completes.
        /// </summary>
        private async Task ResetApp()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetResetAppAction());

            IsResetting = true;
            SettingsProvider.UISettings.ResetSettings();
            FuseSettings.ResetDefaultForUser();

            await CurrentApp.Logout(LogoutReason.UserInitiatedResetApp);

            IsResetting = false;
            MessengerInstance.Send(new ShowSystemTrayMessage(AppResources.Settings_ResetSuccessfully, AppResources.Settings_ResetAppSettings));
        }


        internal void SaveBetaFeaturesUserSetting()
        {
            betaFeaturesService.SaveUserSetting(BetaFeaturesEnabledByUser);
        }

        /// <summary>
        /// Copies the toggle onto the connection service through its concrete ConnectionService
        /// type, which is where the SimulateOfflineMode flag is set.
        /// </summary>
        private void SimulateOfflineModeChanged()
        {
            ((ConnectionService) connectionService).SimulateOfflineMode = SimulateOfflineMode;
        }

        /// <summary>
        /// Describes the sync root as a folder with local id 0 and the root internal path.
        /// </summary>
        private FileSystemFolder GetRootFolder()
        {
            return new FileSystemFolder
            {
                LocalId = new LocalId(0u),
                ParentPath = InternalPath.Root
            };
        }

        private async Task ExecuteFreeDiskSpaceCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetClearCacheAction());

            // Clearing runs on a thread-pool thread, keeping the UI thread free. Its result
            // becomes the byte count passed to listeners.
            var bytesRemoved = await Task.Run(() => fileContentService.ClearDisposable());

            // The null-conditional call skips the event when there are no subscribers. If
            // ClearDisposable throws, the event is not raised.
            DisposableContentFreed?.Invoke(new DisposableContentFreedEventArgs
            {
                DisposableContentBytesFree = bytesRemoved,
                ShouldVacuum = dbVacuumService.IsManualVacuumSupported()
            });
        }

        private void ExecuteUpdateBetaFeaturesSettingCommand()
        {
            // By this point BetaFeaturesEnabledByUser already holds the new value. It is logged
            // and reported, then the app restarts without being awaited.
            logger.Info($"User ok'd beta feature toggle operation. New value of BetaFeaturesEnabledByUser: {BetaFeaturesEnabledByUser}");
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetToggleBetaFeaturesAction(BetaFeaturesEnabledByUser));

            CurrentApp.RestartApp().Forget();
        }

        private void ExecuteCancelBetaFeaturesToggleCommand()
        {
            logger.Info($"User cancelled beta feature toggle operation");
            // Restores the value snapshotted at load and saves it, so the stored setting returns
            // to what it was before the toggle.
            BetaFeaturesEnabledByUser = BetaFeaturesPrevToggleValue;
            SaveBetaFeaturesUserSetting();
        }

        private void ExecuteLogoutCommand(LogoutReason reason)
        {
            // The logout message is broadcast before the logout task starts, and that task is not
            // awaited.
            MessengerInstance.Send(new LogoutMessage());
            CurrentApp.Logout(reason).Forget();
        }

        private void ExecuteVacuumDatabasesCommand()
        {
            logger.Info("User chose to vacuum databases, restarting the app");
            // Passes the /vacuumdb argument to RestartApp. No vacuum is performed in this class.
            CurrentApp.RestartApp("/vacuumdb").Forget();
        }

        private void ExecuteFreeSpaceLearnMoreLinkCommand()
        {
            Process.Start("https://support.example/article/CTX228273 ");
        }

        private void OnLaunchOnStartupChanged()
        {
            // Reports an enable or disable event that matches the new LaunchOnStartup value. The
            // registry write happens separately, in UpdateLocalUserProperties.
            AppService.ReportingService.SendEvent(LaunchOnStartup
                ? SFWindowsEventAction.GetEnableLaunchOnStartupAction()
                : SFWindowsEventAction.GetDisableLaunchOnStartupAction());
        }
        
        /// <summary>
        /// Payload carried by the DisposableContentFreed event.
        /// </summary>
        public class DisposableContentFreedEventArgs
        {
            public long DisposableContentBytesFree { get; set; }
            public bool ShouldVacuum { get; set; }
        }
    }
}

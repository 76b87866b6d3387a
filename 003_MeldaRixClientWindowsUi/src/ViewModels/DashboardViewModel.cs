/*
 * Backs the tray dashboard. It exposes bound commands and observable flags for login, connection,
 * drive mount, storage quota, error count and sync migration state. The constructor builds the
 * commands and subscribes to app lifecycle events and the connection channel. The messenger
 * delivers logout and mount results. Most handlers marshal their writes onto the UI thread through
 * DispatcherService. Init must run before the dashboard is used: it loads sync status, hooks the
 * quota and error-count events and seeds their values. Reset unhooks those two events.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Survey.Wpf.ViewModels;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Util.Event;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Members used here but not declared in this class, such as AppService, DispatcherService,
    /// IdentityService and MessengerInstance, are inherited from SFViewModelBase.
    /// </summary>
    public class DashboardViewModel : SFViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Raises login, logout and mount-start events, and carries out the remount, exit and login
        /// commands.
        /// </summary>
        private readonly ISfWindowsApp currentApp;
        /// <summary>
        /// Its IsPaused flag decides which of the pause and resume commands is enabled.
        /// </summary>
        private readonly ISyncTransferQueue syncTransferQueue;
        /// <summary>
        /// Supplies both the over-quota value read in Init and the status change events handled
        /// afterwards.
        /// </summary>
        private readonly IHardQuotaService hardQuotaService;
        /// <summary>
        /// Used together with mountPointService only to find and open the personal folders
        /// location.
        /// </summary>
        private readonly IItemSearcher itemSearcher;
        private readonly IMountPointService mountPointService;
        private readonly IBetaFeaturesService betaFeaturesService;
        /// <summary>
        /// Holds the persisted flag recording that the user closed the offline beta banner.
        /// </summary>
        private readonly ISettingsProvider settingsProvider;
        /// <summary>
        /// Its IsSyncEnabled flag gates both the pause and the resume commands.
        /// </summary>
        private readonly IFeaturePermissionService featurePermissionService;
        /// <summary>
        /// Decides whether the transfer popup may appear and which action text it shows, and
        /// performs start and dismiss.
        /// </summary>
        private readonly ISyncMigrationService syncMigrationService;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        /// <summary>
        /// Used only to record failures of the open-in-web command.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Backing fields for the bound commands; each is assigned once in the constructor through
        /// its private property setter.
        /// </summary>
        private RelayCommand _openFileExplorerCommand;
        private RelayCommand _openSettingsWindowCommand;
        private RelayCommand _openHelpWindowCommand;
        private RelayCommand _rateVelvaNoCommand;
        private AsyncRelayCommand _exitAppCommand;
        private AsyncRelayCommand _openWebAppCommand;
        private RelayCommand _loginCommand;
        private AsyncRelayCommand _remountCommand;
        private RelayCommand _viewWorkflowsCommand;
        private RelayCommand _pauseSyncCommand;
        private RelayCommand _resumeSyncCommand;
        private AsyncRelayCommand _openPersonalFoldersCommand;
        private RelayCommand _connectionUnavailableCausesCommand;
        private RelayCommand _transferSyncDataCommand;
        private RelayCommand _contextMenuTransferSyncDataCommand;
        private RelayCommand _dismissTransferSyncPopupCommand;
        /// <summary>
        /// Starts true and is cleared only by a mount failure whose reason is Forced; nothing in
        /// this class sets it back to true.
        /// </summary>
        private bool allowDriveRemount = true;
        /// <summary>
        /// Stays false until a DriveMountedMessage arrives.
        /// </summary>
        private bool isDriveAvailable;
        /// <summary>
        /// Stays false until LoginFinished reports success; both a failed login and a logout set it
        /// back to false.
        /// </summary>
        private bool isLoggedIn;
        /// <summary>
        /// Seeded in the constructor from the connection service, then kept current by
        /// UserConnectionChanged.
        /// </summary>
        private bool isUserConnected;
        private bool canOpenWorkflowsDashboard;
        private bool shouldShowRecoveryFolderLink;
        /// <summary>
        /// Mirrors the hard quota state: seeded in Init and updated on each QuotaStatusChanged.
        /// </summary>
        private bool _hasExceededStorageQuota;
        private bool shouldShowOfflineBetaBanner;
        private ErrorsViewModel _errorsViewModel;
        private RecentFilesViewModel _recentFilesViewModel;
        private bool _enableErrorsTab;
        /// <summary>
        /// Set once per Init and cleared when the popup is dismissed.
        /// </summary>
        private bool _showSyncTransferPopup;
        /// <summary>
        /// Holds resource text, not an enum, so the view can bind the label directly.
        /// </summary>
        private string _syncTransferAction;

        #endregion

        #region ctor

        /// <summary>
        /// The PropertyChanged handler is attached before any command exists, which is why it uses
        /// null-conditional calls. Commands are created before the app events are hooked, so a
        /// handler that runs early finds every command in place.
        /// </summary>
        public DashboardViewModel(
            IAppService appService,
            ISfWindowsApp currentApp,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            SyncStatusViewModel syncStatusViewModel,
            ISyncTransferQueue syncTransferQueue,
            IHardQuotaService hardQuotaService,
            IItemSearcher itemSearcher,
            IMountPointService mountPointService,
            IBetaFeaturesService betaFeaturesService,
            ISettingsProvider settingsProvider,
            IIdentityService identityService,
            RecentFilesViewModel recentsViewModel,
            ErrorsViewModel errorsViewModel,
            IFeaturePermissionService featurePermissionService,
            ISyncMigrationService syncMigrationService,
            ISyncMigrationAnalyticsService syncMigrationAnalyticsService,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Each case re-queries only the commands whose CanExecute reads the named property.
            // ViewWorkflows reads the connection service and the identity's user. Pause and resume
            // read IsLoggedIn.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "AppService":
                        ViewWorkflowsCommand?.RaiseCanExecuteChanged();
                        break;
                    case "IdentityService":
                        ViewWorkflowsCommand?.RaiseCanExecuteChanged();
                        break;
                    case "IsLoggedIn":
                        PauseSyncCommand?.RaiseCanExecuteChanged();
                        ResumeSyncCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };
            // These two commands stay disabled until IsLoggedIn becomes true.
            OpenFileExplorerCommand = new RelayCommand(ExecuteOpenFileExplorerCommand,
                CanExecuteAuthenticatedCommands);
            OpenSettingsWindowCommand = new RelayCommand(ExecuteOpenSettingsWindowCommand,
                CanExecuteAuthenticatedCommands);
            OpenHelpWindowCommand = new RelayCommand(ExecuteOpenHelpWindowCommand);
            // Network-dependent commands read the connection service live each time CanExecute is
            // queried, not the IsUserConnected field.
            RateVelvaNoCommand = new RelayCommand(ExecuteRateVelvaNoCommand,
                CanExecuteNetworkDependentCommands);
            // Exit, login and remount take no predicate, so they can always execute.
            ExitAppCommand = new AsyncRelayCommand(ExecuteExitAppCommand);
            OpenWebAppCommand = new AsyncRelayCommand(ExecuteOpenWebAppCommand,
                CanExecuteNetworkDependentCommands);
            LoginCommand = new RelayCommand(ExecuteLoginCommand);
            RemountCommand = new AsyncRelayCommand(ExecuteRemountCommand);

            // Enabled only when the user is connected, the account allows approval workflows and
            // the user is not in the Client role.
            ViewWorkflowsCommand = new RelayCommand(ExecuteViewWorkflowsCommand,
                CanExecuteViewWorkflowsCommand);

            // Pause and resume are mutually exclusive: the IsPaused check is negated in one
            // predicate and not in the other.
            PauseSyncCommand = new RelayCommand(ExecutePauseSyncCommand,
                CanExecutePauseSyncCommand);
            ResumeSyncCommand = new RelayCommand(ExecuteResumeSyncCommand,
                CanExecuteResumeSyncCommand);

            OpenPersonalFoldersCommand = new AsyncRelayCommand(ExecuteOpenPersonalFoldersCommand);
            OpenBetaFeaturesLearnMoreCommand = new RelayCommand(ExecuteOpenBetaFeaturesLearnMoreCommand);
            ConnectionUnavailableCausesCommand = new RelayCommand(ExecuteConnectionUnavailableCausesCommand);

            // Two separate commands start the migration from different places in the UI, so each
            // can send its own analytics event.
            TransferSyncDataCommand = new RelayCommand(ExecuteTransferSyncDataCommand);
            ContextMenuTransferSyncDataCommand = new RelayCommand(ExecuteContextMenuTransferSyncDataCommand);
            DismissTransferSyncPopupCommand = new RelayCommand(ExecuteDismissTransferSyncPopupCommand);

            // Each of these handlers posts its change to the UI thread, so the events may be
            // raised from any thread.
            this.currentApp = currentApp;
            this.currentApp.LoginFinished += CurrentApp_LoginFinished;
            this.currentApp.LogoutFinished += CurrentAppOnLogoutFinished;
            this.currentApp.DriveMountStarted += CurrentApp_DriveMountStarted;
            // The network overlay follows the signed-in user's connection from here on, as the tray
            // icon follows the connection.
            ((IChannelEventPublisher<bool>)AppService.UserConnectionService).Subscribe(UserConnectionChanged);
            // Takes the current value so the flag is correct before the channel publishes its
            // first change.
            IsUserConnected = AppService.UserConnectionService.IsUserConnected;

            this.SyncStatusViewModel = syncStatusViewModel;
            this.syncTransferQueue = syncTransferQueue;
            this.hardQuotaService = hardQuotaService;
            this.itemSearcher = itemSearcher;
            this.mountPointService = mountPointService;
            this.betaFeaturesService = betaFeaturesService;
            this.settingsProvider = settingsProvider;
            ErrorsViewModel = errorsViewModel;
            RecentFilesViewModel = recentsViewModel;
            this.featurePermissionService = featurePermissionService;
            this.syncMigrationService = syncMigrationService;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.logger = logger;
            // Marks the view model as constructed.
            IsLoaded = true;
        }

        #endregion

        #region Properties and Command Holders

        /// <summary>
        /// Raised by OnCommandsChanged from Init and after pause or resume. The pause state lives
        /// in syncTransferQueue and no property of this class changes with it, so this event is the
        /// signal for listeners to re-query command state.
        /// </summary>
        public event EventHandler UpdateCommands;

        /// <summary>
        /// Every command property follows one pattern. The setter is private, and the reference
        /// check means a change notification is raised only when a different instance is assigned.
        /// </summary>
        public RelayCommand OpenFileExplorerCommand
        {
            get => _openFileExplorerCommand;
            private set
            {
                if (_openFileExplorerCommand == value)
                {
                    return;
                }

                _openFileExplorerCommand = value;
                OnPropertyChanged(nameof(OpenFileExplorerCommand));
            }
        }

        public RelayCommand OpenSettingsWindowCommand
        {
            get => _openSettingsWindowCommand;
            private set
            {
                if (_openSettingsWindowCommand == value)
                {
                    return;
                }

                _openSettingsWindowCommand = value;
                OnPropertyChanged(nameof(OpenSettingsWindowCommand));
            }
        }

        public RelayCommand OpenHelpWindowCommand
        {
            get => _openHelpWindowCommand;
            private set
            {
                if (_openHelpWindowCommand == value)
                {
                    return;
                }

                _openHelpWindowCommand = value;
                OnPropertyChanged(nameof(OpenHelpWindowCommand));
            }
        }

        public RelayCommand RateVelvaNoCommand
        {
            get => _rateVelvaNoCommand;
            private set
            {
                if (_rateVelvaNoCommand == value)
                {
                    return;
                }

                _rateVelvaNoCommand = value;
                OnPropertyChanged(nameof(RateVelvaNoCommand));
            }
        }

        public AsyncRelayCommand ExitAppCommand
        {
            get => _exitAppCommand;
            private set
            {
                if (_exitAppCommand == value)
                {
                    return;
                }

                _exitAppCommand = value;
                OnPropertyChanged(nameof(ExitAppCommand));
            }
        }

        public AsyncRelayCommand OpenWebAppCommand
        {
            get => _openWebAppCommand;
            private set
            {
                if (_openWebAppCommand == value)
                {
                    return;
                }

                _openWebAppCommand = value;
                OnPropertyChanged(nameof(OpenWebAppCommand));
            }
        }

        public RelayCommand LoginCommand
        {
            get => _loginCommand;
            private set
            {
                if (_loginCommand == value)
                {
                    return;
                }

                _loginCommand = value;
                OnPropertyChanged(nameof(LoginCommand));
            }
        }

        public AsyncRelayCommand RemountCommand
        {
            get => _remountCommand;
            private set
            {
                if (_remountCommand == value)
                {
                    return;
                }

                _remountCommand = value;
                OnPropertyChanged(nameof(RemountCommand));
            }
        }

        public RelayCommand ViewWorkflowsCommand
        {
            get => _viewWorkflowsCommand;
            private set
            {
                if (_viewWorkflowsCommand == value)
                {
                    return;
                }

                _viewWorkflowsCommand = value;
                OnPropertyChanged(nameof(ViewWorkflowsCommand));
            }
        }

        public RelayCommand PauseSyncCommand
        {
            get => _pauseSyncCommand;
            private set
            {
                if (_pauseSyncCommand == value)
                {
                    return;
                }

                _pauseSyncCommand = value;
                OnPropertyChanged(nameof(PauseSyncCommand));
            }
        }

        public RelayCommand ResumeSyncCommand
        {
            get => _resumeSyncCommand;
            private set
            {
                if (_resumeSyncCommand == value)
                {
                    return;
                }

                _resumeSyncCommand = value;
                OnPropertyChanged(nameof(ResumeSyncCommand));
            }
        }

        public AsyncRelayCommand OpenPersonalFoldersCommand
        {
            get => _openPersonalFoldersCommand;
            private set
            {
                if (_openPersonalFoldersCommand == value)
                {
                    return;
                }

                _openPersonalFoldersCommand = value;
                OnPropertyChanged(nameof(OpenPersonalFoldersCommand));
            }
        }

        /// <summary>
        /// Get-only and assigned once in the constructor, so unlike the other commands it never
        /// raises a change notification.
        /// </summary>
        public RelayCommand OpenBetaFeaturesLearnMoreCommand { get; }

        public RelayCommand ConnectionUnavailableCausesCommand
        {
            get => _connectionUnavailableCausesCommand;
            private set
            {
                if (_connectionUnavailableCausesCommand == value)
                {
                    return;
                }

                _connectionUnavailableCausesCommand = value;
                OnPropertyChanged(nameof(ConnectionUnavailableCausesCommand));
            }
        }

        public RelayCommand TransferSyncDataCommand
        {
            get => _transferSyncDataCommand;
            private set
            {
                if (_transferSyncDataCommand == value)
                {
                    return;
                }

                _transferSyncDataCommand = value;
                OnPropertyChanged(nameof(TransferSyncDataCommand));
            }
        }

        public RelayCommand ContextMenuTransferSyncDataCommand
        {
            get => _contextMenuTransferSyncDataCommand;
            private set
            {
                if (_contextMenuTransferSyncDataCommand == value)
                {
                    return;
                }

                _contextMenuTransferSyncDataCommand = value;
                OnPropertyChanged(nameof(ContextMenuTransferSyncDataCommand));
            }
        }

        public RelayCommand DismissTransferSyncPopupCommand
        {
            get => _dismissTransferSyncPopupCommand;
            private set
            {
                if (_dismissTransferSyncPopupCommand == value)
                {
                    return;
                }

                _dismissTransferSyncPopupCommand = value;
                OnPropertyChanged(nameof(DismissTransferSyncPopupCommand));
            }
        }

        /// <summary>
        /// Goes false after a Forced mount failure, so the view can stop offering remount.
        /// </summary>
        public bool AllowDriveRemount
        {
            get => allowDriveRemount;
            private set
            {
                if (allowDriveRemount == value)
                {
                    return;
                }

                allowDriveRemount = value;
                OnPropertyChanged(nameof(AllowDriveRemount));
            }
        }

        /// <summary>
        /// Set true by DriveMountedMessage and false by DriveMountFailureMessage.
        /// </summary>
        public bool IsDriveAvailable
        {
            get => isDriveAvailable;
            private set
            {
                if (isDriveAvailable == value)
                {
                    return;
                }

                isDriveAvailable = value;
                OnPropertyChanged(nameof(IsDriveAvailable));
            }
        }

        /// <summary>
        /// A change here reaches the constructor's PropertyChanged handler, which re-queries the
        /// pause and resume commands.
        /// </summary>
        public bool IsLoggedIn
        {
            get => isLoggedIn;
            private set
            {
                if (isLoggedIn == value)
                {
                    return;
                }

                isLoggedIn = value;
                OnPropertyChanged(nameof(IsLoggedIn));
            }
        }

        /// <summary>
        /// Drives the network overlay; the command predicates do not read it.
        /// </summary>
        public bool IsUserConnected
        {
            get => isUserConnected;
            private set
            {
                if (isUserConnected == value)
                {
                    return;
                }

                isUserConnected = value;
                OnPropertyChanged(nameof(IsUserConnected));
            }
        }

        public bool CanOpenWorkflowsDashboard
        {
            get => canOpenWorkflowsDashboard;
            private set
            {
                if (canOpenWorkflowsDashboard == value)
                {
                    return;
                }

                canOpenWorkflowsDashboard = value;
                OnPropertyChanged(nameof(CanOpenWorkflowsDashboard));
            }
        }

        public bool ShouldShowRecoveryFolderLink
        {
            get => shouldShowRecoveryFolderLink;
            private set
            {
                if (shouldShowRecoveryFolderLink == value)
                {
                    return;
                }

                shouldShowRecoveryFolderLink = value;
                OnPropertyChanged(nameof(ShouldShowRecoveryFolderLink));
            }
        }

        /// <summary>
        /// True only while the last known status is OverQuota.
        /// </summary>
        public bool HasExceededStorageQuota
        {
            get => _hasExceededStorageQuota;
            private set
            {
                if (_hasExceededStorageQuota == value)
                {
                    return;
                }

                _hasExceededStorageQuota = value;
                OnPropertyChanged(nameof(HasExceededStorageQuota));
            }
        }

        /// <summary>
        /// Get-only, supplied by the constructor and loaded in Init.
        /// </summary>
        public SyncStatusViewModel SyncStatusViewModel { get; }

        /// <summary>
        /// Recomputed by SetOfflineBetaBannerVisibility, both in Init and after dismissal.
        /// </summary>
        public bool ShouldShowOfflineBetaBanner
        {
            get => shouldShowOfflineBetaBanner;
            private set
            {
                if (shouldShowOfflineBetaBanner == value)
                {
                    return;
                }

                shouldShowOfflineBetaBanner = value;
                OnPropertyChanged(nameof(ShouldShowOfflineBetaBanner));
            }
        }

        public ErrorsViewModel ErrorsViewModel
        {
            get => _errorsViewModel;
            private set
            {
                if (_errorsViewModel == value)
                {
                    return;
                }

                _errorsViewModel = value;
                OnPropertyChanged(nameof(ErrorsViewModel));
            }
        }

        public RecentFilesViewModel RecentFilesViewModel
        {
            get => _recentFilesViewModel;
            private set
            {
                if( _recentFilesViewModel == value)
                {
                    return;
                }

                _recentFilesViewModel = value;
                OnPropertyChanged(nameof(RecentFilesViewModel));
            }
        }

        /// <summary>
        /// True while the errors view model reports at least one error.
        /// </summary>
        public bool EnableErrorsTab
        {
            get => _enableErrorsTab;
            private set
            {
                if (_enableErrorsTab == value)
                {
                    return;
                }

                _enableErrorsTab = value;
                OnPropertyChanged(nameof(EnableErrorsTab));
            }
        }

        /// <summary>
        /// Its setter is private; only Init and the dismiss command change it.
        /// </summary>
        public bool ShowSyncTransferPopup
        {
            get => _showSyncTransferPopup;
            private set
            {
                if (_showSyncTransferPopup == value)
                {
                    return;
                }

                _showSyncTransferPopup = value;
                OnPropertyChanged(nameof(ShowSyncTransferPopup));
            }
        }

        /// <summary>
        /// The != comparison on strings compares contents, so reassigning the same resource text
        /// raises no notification.
        /// </summary>
        public string SyncTransferAction
        {
            get => _syncTransferAction;
            private set
            {
                if (_syncTransferAction != value)
                {
                    _syncTransferAction = value;
                    OnPropertyChanged(nameof(SyncTransferAction));
                }
            }
        }

        #endregion

        /// <summary>
        /// Call before showing the dashboard. Each hook is removed before it is added, so running
        /// Init again, or after Reset, leaves a single subscription per event.
        /// </summary>
        public void Init()
        {
            SyncStatusViewModel.Load();
            hardQuotaService.QuotaStatusChanged -= HardQuotaService_QuotaStatusChanged;
            hardQuotaService.QuotaStatusChanged += HardQuotaService_QuotaStatusChanged;
            ErrorsViewModel.ErrorCountChanged -= ErrorsCollectionChanged;
            ErrorsViewModel.ErrorCountChanged += ErrorsCollectionChanged;
            // Lets listeners refresh command state, because the pause state may have changed while
            // the dashboard was not in use.
            OnCommandsChanged();
            // Events report only later changes, so the current quota state is read directly here.
            HasExceededStorageQuota = hardQuotaService.UserIsOverQuota;
            SetOfflineBetaBannerVisibility();

            // For example, a count of 3 enables the tab and a count of 0 disables it; later counts
            // arrive through ErrorsCollectionChanged.
            EnableErrorsTab = ErrorsViewModel.Count > 0;

            // Computed from the login state at the moment Init runs; login events do not recompute
            // it.
            ShowSyncTransferPopup = IsLoggedIn && syncMigrationService.CanPromptUserToMigrate();
            var syncMigrationState = syncMigrationService.GetSyncMigrationState();
            // PreMigrationAnalysisDone selects the resume text; every other state selects the
            // plain transfer text.
            SyncTransferAction = syncMigrationState == SyncMigrationState.PreMigrationAnalysisDone ?
                AppResources.Action_ResumeTransferSyncData :
                AppResources.Action_TransferSyncData;
        }

        /// <summary>
        /// Only the quota and error-count hooks made in Init are removed. The constructor's
        /// currentApp, connection and messenger subscriptions stay in place, so login, logout and
        /// mount state keep tracking across Reset and the next Init.
        /// </summary>
        public override void Reset()
        {
            IsVisible = null;
            IsInUse = false;
            hardQuotaService.QuotaStatusChanged -= HardQuotaService_QuotaStatusChanged;
            ErrorsViewModel.ErrorCountChanged -= ErrorsCollectionChanged;
        }

        /// <summary>
        /// Shown only when all three hold: not dismissed, enabled by the admin, and not yet enabled
        /// by the user. For example, admin on, user off and not dismissed shows it; once the user
        /// turns the features on, the next recompute hides it.
        /// </summary>
        private void SetOfflineBetaBannerVisibility()
        {
            ShouldShowOfflineBetaBanner = !settingsProvider.OfflineBetaBannerDismissed
                                          && betaFeaturesService.IsBetaFeaturesEnabledByAdmin()
                                          && !betaFeaturesService.IsBetaFeaturesEnabledByUser();
        }

        /// <summary>
        /// Registers this instance as the recipient for logout and drive mount result messages.
        /// </summary>
        protected override void RegisterMessages()
        {
            MessengerInstance.Register<LogoutMessage>(this, HandleLogoutMessage);
            MessengerInstance.Register<DriveMountedMessage>(this, HandleDriveMountedMessage);
            MessengerInstance.Register<DriveMountFailureMessage>(this, HandleDriveMountFailureMessage);
        }

        /// <summary>
        /// Saving before recomputing persists the dismissal, so the banner also stays hidden at the
        /// next Init.
        /// </summary>
        internal void HandleOfflineBetaBannerDismissed()
        {
            settingsProvider.OfflineBetaBannerDismissed = true;
            settingsProvider.Save();
            SetOfflineBetaBannerVisibility();
        }

        /// <summary>
        /// Any status other than OverQuota clears the flag.
        /// </summary>
        private void HardQuotaService_QuotaStatusChanged(object sender, HardQuotaStatus e)
        {
            HasExceededStorageQuota = e == HardQuotaStatus.OverQuota;
        }

        /// <summary>
        /// Carries the login outcome directly, so a failed login also writes false.
        /// </summary>
        private void CurrentApp_LoginFinished(object sender, bool loginSuccess)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => { IsLoggedIn = loginSuccess; });
        }

        /// <summary>
        /// Ends the busy state that HandleLogoutMessage started, and turns off login-gated state
        /// together on the UI thread.
        /// </summary>
        private void CurrentAppOnLogoutFinished(object sender, EventArgs eventArgs)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = false;
                IsLoggedIn = false;
                CanOpenWorkflowsDashboard = false;
            });
        }

        private void UserConnectionChanged(bool userConnected)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => { IsUserConnected = userConnected; });
        }

        /// <summary>
        /// The count comes with the event, so the errors collection does not need to be read here.
        /// </summary>
        private void ErrorsCollectionChanged(object sender, int actionsCount)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => { EnableErrorsTab = actionsCount > 0; });
        }

        /// <summary>
        /// Starts the busy state; it ends when a mounted or mount failure message arrives.
        /// </summary>
        private void CurrentApp_DriveMountStarted(object sender, EventArgs eventArgs)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => { IsBusy = true; });
        }

        private void HandleDriveMountedMessage(DriveMountedMessage message)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsDriveAvailable = true;
                IsBusy = false;
            });
        }

        /// <summary>
        /// Only a Forced failure disables remount; any other reason leaves AllowDriveRemount as it
        /// was. Every failure marks the drive unavailable and ends the busy state.
        /// </summary>
        private void HandleDriveMountFailureMessage(DriveMountFailureMessage msg)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (msg.FailureReason == DriveMountFailure.Forced)
                {
                    AllowDriveRemount = false;
                }

                IsDriveAvailable = false;
                IsBusy = false;
            });
        }

        /// <summary>
        /// Starts the busy state; it ends in CurrentAppOnLogoutFinished.
        /// </summary>
        private void HandleLogoutMessage(LogoutMessage msg)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => { IsBusy = true; });
        }

        /// <summary>
        /// Remount is awaited, so the async command stays in progress until RemountFuse completes.
        /// </summary>
        private async Task ExecuteRemountCommand()
        {
            await currentApp.RemountFuse();
        }

        private bool CanExecuteAuthenticatedCommands()
        {
            return IsLoggedIn;
        }

        /// <summary>
        /// Queried each time CanExecute is asked, so the result follows the service even between
        /// published changes.
        /// </summary>
        private bool CanExecuteNetworkDependentCommands()
        {
            return AppService.UserConnectionService.IsUserConnected;
        }

        /// <summary>
        /// The view handles the open request through the messenger; the analytics event is sent
        /// afterwards.
        /// </summary>
        private void ExecuteOpenFileExplorerCommand()
        {
            MessengerInstance.Send(new OpenFileExplorerMessage());
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenExplorer_Dashboard());
        }

        /// <summary>
        /// The settings window is shown before the close message is sent, so the dashboard closes
        /// only after the new window has been handed to WindowManager.
        /// </summary>
        private void ExecuteOpenSettingsWindowCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenSettingsFromDashboardAction());
            WindowManager.Show(() => new SettingsWindow(AppService.ReportingService));
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        private void ExecuteOpenHelpWindowCommand()
        {
            WindowManager.Show<HelpWindow>();
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        /// <summary>
        /// PopulateUserData runs inside the try block. If building the survey fails, nothing is
        /// shown, the dashboard stays open and the exception is reported wrapped with a fixed
        /// message.
        /// </summary>
        private void ExecuteRateVelvaNoCommand()
        {
            try
            {
                var survey = new ToolSurvey
                {
                    SurveyURL = PopulateUserData("https://survey.example/jfe/form/SURVEY_ID")
                };
                // SurveyCompletedUri is set to about:blank.
                var surveyVM = new SurveyViewModel(null)
                {
                    AppName = AppResources.VelvaNoAppName,
                    Survey = survey,
                    SurveyCompletedUri = new Uri("about:blank")
                };
                // Passing a factory defers window creation to WindowManager; the factory loads the
                // prepared view model into the new window.
                WindowManager.Show(() =>
                {
                    var window = new SurveyWindow();
                    window.Load(surveyVM);
                    return window;
                });
                MessengerInstance.Send(new CloseDashboardMessage());
                AppService.ReportingService.SendEvent(SFWindowsEventAction.GetSendFeedBack());
            }
            catch (Exception e)
            {
                AppService.ReportingService.HandledException(new Exception("Error in sending survey", e));
            }
        }

        /// <summary>
        /// A missing account or preferences makes `== true` false, which disables the command.
        /// Missing roles make `!= true` true, so a user with no role list is not treated as a
        /// Client.
        /// </summary>
        private bool CanExecuteViewWorkflowsCommand()
        {
            return CanExecuteNetworkDependentCommands()
                   && IdentityService.AppUser?.Account?.Preferences?.EnableDocumentApprovalWorkflow == true
                   && IdentityService.AppUser?.Roles?.Contains(UserRole.Client) != true;
        }

        private void ExecuteViewWorkflowsCommand()
        {
            // The workflows window is shown first, and then the dashboard is asked to close.
            WindowManager.Show<WorkflowsWindow>();
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        /// <summary>
        /// ExitApp is awaited inside a try with an empty catch, so any exception it raises is
        /// discarded here.
        /// </summary>
        private async Task ExecuteExitAppCommand()
        {
            try
            {
                await currentApp.ExitApp();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The analytics event is sent before the link request, so it is recorded even when
        /// fetching the link fails. On failure no OpenInWebMessage is sent and the exception is
        /// logged.
        /// </summary>
        private async Task ExecuteOpenWebAppCommand()
        {
            try
            {
                ReportingService.SendEvent(SFWindowsEventAction.GetOpenInWeb_Dashboard());
                var getWebAppLinkResult = await AppService.MeldaRixClient.Users.WebAppLink()
                    .ExecuteAsync();
                MessengerInstance.Send(new OpenInWebMessage(getWebAppLinkResult.Uri));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to execute open in website command");
            }
        }

        /// <summary>
        /// Login is started without waiting; its outcome reaches this view model through the
        /// LoginFinished event.
        /// </summary>
        private void ExecuteLoginCommand()
        {
            currentApp.Login().Forget();
        }

        /// <summary>
        /// Needs sync enabled, a logged-in user and a queue that is not paused.
        /// </summary>
        private bool CanExecutePauseSyncCommand()
        {
            return featurePermissionService.IsSyncEnabled &&
                   CanExecuteAuthenticatedCommands() &&
                   !syncTransferQueue.IsPaused;
        }

        /// <summary>
        /// The queue has no property change this view model observes, so OnCommandsChanged is
        /// raised for listeners to re-query pause and resume.
        /// </summary>
        private void ExecutePauseSyncCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetPauseSync());
            syncTransferQueue.Pause();
            OnCommandsChanged();
        }

        /// <summary>
        /// Same gates as pause, except the queue must already be paused.
        /// </summary>
        private bool CanExecuteResumeSyncCommand()
        {
            return featurePermissionService.IsSyncEnabled &&
                   CanExecuteAuthenticatedCommands() &&
                   syncTransferQueue.IsPaused;
        }

        /// <summary>
        /// Mirrors pause: resumes the queue and then raises UpdateCommands so the enabled command
        /// flips back.
        /// </summary>
        private void ExecuteResumeSyncCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetResumeSync());
            syncTransferQueue.Resume();
            OnCommandsChanged();
        }

        /// <summary>
        /// Searches for an item whose id starts with the given prefix. The &amp;&amp;
        /// short-circuits, so fso is read only when the search succeeds. If the search fails or the
        /// local path has no mount point, nothing happens.
        /// </summary>
        private async Task ExecuteOpenPersonalFoldersCommand()
        {
            var (result, fso) = await itemSearcher.TryGetItemStartingWithId("foh");

            if (result && mountPointService.TryGetMountPointPath(fso.LocalPath, out MountPointPath mountPath))
            {
                // The mount point path is passed to Process.Start as a string.
                Process.Start(mountPath.ToString());
            }
        }

        /// <summary>
        /// Starts the support article address through Process.Start.
        /// </summary>
        private void ExecuteConnectionUnavailableCausesCommand()
        {
            Process.Start("https://support.example/article/KB239275");
        }

        /// <summary>
        /// Appends six query parameters to the given address: plan, industry, company, email, tool
        /// name and tool version. For a base address S the result is
        /// S?Plan=…&amp;Industry=…&amp;Company=…&amp;Email=…&amp;toolname=…&amp;toolversion=….
        /// AppUser, Account and Preferences are dereferenced without checks; a null throws, which
        /// the caller's catch reports.
        /// </summary>
        private string PopulateUserData(string surveyUrl)
        {
            var appUser = IdentityService.AppUser;

            // Optional but suggested parameters
            // ReSharper disable StringLiteralTypo
            var plan = appUser.Account.PlanName;
            var industry = appUser.Account.Preferences.IndustryCode;
            // ReSharper restore StringLiteralTypo
            var companyName = appUser.Company;
            var email = appUser.Email;

            // Additional parameters
            var toolName = AppResources.VelvaNoAppName;
            var toolVersion = Globals.InformationalVersionNumber;

            return
                $"{surveyUrl}?Plan={plan}&Industry={industry}&Company={companyName}&Email={email}&toolname={toolName}&toolversion={toolVersion}";
        }

        /// <summary>
        /// Raises UpdateCommands; it has no subscribers only if nothing has attached to it.
        /// </summary>
        private void OnCommandsChanged()
        {
            UpdateCommands?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts the beta features support article through Process.Start.
        /// </summary>
        private void ExecuteOpenBetaFeaturesLearnMoreCommand()
        {
            Process.Start("https://support.example/article/KB237762");
        }

        /// <summary>
        /// Differs from the context menu entry only in the analytics event it sends before starting
        /// the migration.
        /// </summary>
        private void ExecuteTransferSyncDataCommand()
        {
            syncMigrationAnalyticsService.SendDashboardMigrateOptionClicked();

            syncMigrationService.StartMigration();
        }

        /// <summary>
        /// Entry from the dashboard's ellipsis menu; it starts the same migration as the popup
        /// button.
        /// </summary>
        private void ExecuteContextMenuTransferSyncDataCommand()
        {
            syncMigrationAnalyticsService.SendDashboardEllipsisOptionsMigrateClicked();

            syncMigrationService.StartMigration();
        }

        /// <summary>
        /// The popup is hidden locally first, so it closes even if the later analytics or dismiss
        /// calls throw. The service records the dismissal, which it may consult the next time
        /// CanPromptUserToMigrate is asked.
        /// </summary>
        private void ExecuteDismissTransferSyncPopupCommand()
        {
            ShowSyncTransferPopup = false;
            syncMigrationAnalyticsService.SendDashboardDismissOptionClicked();

            syncMigrationService.DismissMigrationPrompt();
        }
    }
}

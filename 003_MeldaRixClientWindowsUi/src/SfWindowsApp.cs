/*
 * Runs the Windows client's app lifecycle: login, logout, mounting the virtual drive, remote wipe
 * reactions and shutdown. Login checks the GPO configuration, runs any pending remote wipe and
 * asks LoginService for a session. The result comes back through CreateSessionFinished, and
 * OnSessionCreated then starts HandleLoginSuccess to open databases, mount the drive and start
 * services. Logout runs a reason-specific cleanup, deletes the session, may notify the workspace,
 * and then restarts or logs in again; DeleteSessionFinished then triggers OnLogoutFinished. Four
 * private flags stop login, auth-failure handling, post-login setup and workspace log-off from
 * running twice or looping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// Adds UI, workspace and drive handling to ClientApp; reportingService, ConnectionService and
    /// knownFolderService are used below but not declared in this class, so they come through the
    /// base.
    /// </summary>
    public class SfWindowsApp : ClientApp, ISfWindowsApp
    {
        #region Declare

        private const string LogTag = "[SfWindowsApp]";
        /// <summary>
        /// Each dependency is held as a Lazy and read through the matching property below, so it is
        /// resolved on first use; the constructor itself touches Messenger, LoginService,
        /// RemoteWipeService and BetaFeaturesService, which forces those to be created then.
        /// </summary>
        private readonly Lazy<ILoginService> loginServiceLazy;
        private readonly Lazy<ILogger> loggerLazy;
        private readonly Lazy<IRemoteActionQueue> actionQueueLazy;
        private readonly Lazy<IDatabaseManager> databaseManagerLazy;
        private readonly Lazy<IFilesystemProvider> fuseProviderLazy;
        private readonly Lazy<IMessenger> messengerLazy;
        private readonly Lazy<IAppService> appServiceLazy;
        private readonly Lazy<IGpoService> gpoServiceLazy;
        private readonly Lazy<IUIDispatcherService> dispatcherServiceLazy;
        private readonly Lazy<ISettingsProvider> settingsProviderLazy;
        private readonly Lazy<IRemoteWipeService> remoteWipeServiceLazy;
        private readonly Lazy<IWorkspaceApp> workspaceAppLazy;
        private readonly Lazy<IAppStateService> appStateServiceLazy;
        private readonly Lazy<IConnectorSsoAuthService> connectorSsoAuthServiceLazy;
        private readonly Lazy<IBetaFeaturesService> betaFeaturesServiceLazy;
        private readonly Lazy<IContentCacheCapacity> contentCacheCapacityLazy;
        private readonly Lazy<IHardQuotaService> hardQuotaServiceLazy;
        private readonly Lazy<IUserOverQuotaDecider> userOverQuotaDeciderLazy;
        private readonly Lazy<IUserProfileContainerHelper> userProfileContainerHelperLazy;
        private readonly Lazy<IWorkspaceRegistryWrapper> workspaceRegistryServiceLazy;
        private readonly Lazy<VacuumDatabasesViewModel> vacuumDatabasesViewModelLazy;
        /// <summary>
        /// Held directly rather than lazily; Login reads AppUser before and after creating the
        /// session to detect a change of user.
        /// </summary>
        private readonly IIdentityService identityService;
        private readonly Lazy<ILogoutActionFactory> logoutActionFactoryLazy;
        private readonly Lazy<IRunningFiles> runningFilesLazy;
        private readonly Lazy<IForcedOfflineSyncDecider> forcedSyncDeciderLazy;

        private ILoginService LoginService => loginServiceLazy.Value;
        private ILogger Logger => loggerLazy.Value;
        private IRemoteActionQueue ActionQueue => actionQueueLazy.Value;
        private IDatabaseManager DatabaseManager => databaseManagerLazy.Value;
        private IFilesystemProvider FuseProvider => fuseProviderLazy.Value;
        private IMessenger Messenger => messengerLazy.Value;
        private IAppService AppService => appServiceLazy.Value;
        private IGpoService GpoService => gpoServiceLazy.Value;
        private IUIDispatcherService DispatcherService => dispatcherServiceLazy.Value;
        private ISettingsProvider SettingsProvider => settingsProviderLazy.Value;
        private IRemoteWipeService RemoteWipeService => remoteWipeServiceLazy.Value;
        private IWorkspaceApp WorkspaceApp => workspaceAppLazy.Value;
        private IAppStateService AppStateService => appStateServiceLazy.Value;
        private IBetaFeaturesService BetaFeaturesService => betaFeaturesServiceLazy.Value;
        private IContentCacheCapacity ContentCacheCapacity => contentCacheCapacityLazy.Value;
        private IConnectorSsoAuthService ConnectorSsoAuthService => connectorSsoAuthServiceLazy.Value;
        private IHardQuotaService HardQuotaService => hardQuotaServiceLazy.Value;
        private IUserOverQuotaDecider UserOverQuotaDecider => userOverQuotaDeciderLazy.Value;
        private IUserProfileContainerHelper UserProfileContainerHelper => userProfileContainerHelperLazy.Value;
        private IWorkspaceRegistryWrapper WorkspaceRegistryService => workspaceRegistryServiceLazy.Value;
        private VacuumDatabasesViewModel VacuumDatabasesViewModel => vacuumDatabasesViewModelLazy.Value;
        private ILogoutActionFactory LogoutActionFactory => logoutActionFactoryLazy.Value;
        private IRunningFiles RunningFiles => runningFilesLazy.Value;
        private IForcedOfflineSyncDecider ForcedSyncDecider => forcedSyncDeciderLazy.Value;

        /// <summary>
        /// Set by Login and cleared by OnSessionCreated or by the catch in Login; while it is true
        /// a second Login call only logs and returns.
        /// </summary>
        private bool isAuthenticating;
        /// <summary>
        /// Lets only one HandleAuthFailure run at a time from credential messages; it is cleared
        /// when the next session result reaches OnSessionCreated.
        /// </summary>
        private bool isHandlingAuthFailure;
        /// <summary>
        /// True when this app started the logout; it makes NotifyLogoffIfRequired tell the
        /// workspace and makes OnWorkspaceLoggedOff ignore the log-off event that follows.
        /// InitWorkspace resets it once the same workspace user is confirmed.
        /// </summary>
        private bool isCFInitiatedLogout;
        /// <summary>
        /// Makes HandleLoginSuccess run its setup once per session; cleared by LogoutUser and by a
        /// failed session creation.
        /// </summary>
        private bool isLoggedIn;
        /// <summary>
        /// Non-null while the invalid-token window is open; DisplayAuthErrorMessageWindow checks it
        /// so windows do not stack, and the window's OK command clears it.
        /// </summary>
        private MessageWindow authErrorMessageWindow;
        /// <summary>
        /// Started at launch by StartDbVacuumIfNeeded and awaited in HandleLoginSuccess before user
        /// databases are opened; set back to null once it completes without error.
        /// </summary>
        private Task dbVacuumTask;
        #endregion

        #region  Public Methods
        /// <summary>
        /// Stores every dependency, then subscribes to messenger, session, remote wipe, beta
        /// feature and system time events.
        /// </summary>
        public SfWindowsApp(IAppEventNotifier notifier,
            IReportingService reportingService,
            IConnectionService connectionService,
            Lazy<ILoginService> loginServiceLazy,
            Lazy<ILogger> loggerLazy,
            Lazy<IRemoteActionQueue> actionQueueLazy,
            Lazy<IDatabaseManager> databaseManagerLazy,
            Lazy<IFilesystemProvider> fuseProviderLazy,
            Lazy<IMessenger> messengerLazy,
            Lazy<IAppService> appServiceLazy,
            Lazy<IGpoService> gpoServiceLazy,
            Lazy<IUIDispatcherService> dispatcherServiceLazy,
            Lazy<ISettingsProvider> settingsProviderLazy,
            Lazy<IRemoteWipeService> remoteWipeServiceLazy,
            Lazy<IWorkspaceApp> workspaceAppLazy,
            Lazy<IAppStateService> appStateServiceLazy,
            Lazy<IConnectorSsoAuthService> connectorSsoAuthServiceLazy,
            Lazy<IBetaFeaturesService> betaFeaturesServiceLazy,
            Lazy<IContentCacheCapacity> contentCacheCapacityLazy,
            Lazy<IHardQuotaService> hardQuotaServiceLazy,
            Lazy<IUserOverQuotaDecider> userOverQuotaDeciderLazy,
            Lazy<IUserProfileContainerHelper> userProfileContainerHelperLazy,
            Lazy<IWorkspaceRegistryWrapper> workspaceRegistryServiceLazy,
            Lazy<VacuumDatabasesViewModel> vacuumDatabasesViewModelLazy,
            IIdentityService identityService,
            Lazy<ILogoutActionFactory> logoutActionFactoryLazy,
            Lazy<IRunningFiles> runningFilesLazy,
            Lazy<IForcedOfflineSyncDecider> forcedSyncDeciderLazy,
            IKnownFolderService knownFolderService
        ) : base(notifier, reportingService, connectionService, knownFolderService)
        {
            this.loginServiceLazy = loginServiceLazy;
            this.loggerLazy = loggerLazy;
            this.actionQueueLazy = actionQueueLazy;
            this.databaseManagerLazy = databaseManagerLazy;
            this.fuseProviderLazy = fuseProviderLazy;
            this.messengerLazy = messengerLazy;
            this.appServiceLazy = appServiceLazy;
            this.gpoServiceLazy = gpoServiceLazy;
            this.dispatcherServiceLazy = dispatcherServiceLazy;
            this.settingsProviderLazy = settingsProviderLazy;
            this.remoteWipeServiceLazy = remoteWipeServiceLazy;
            this.workspaceAppLazy = workspaceAppLazy;
            this.appStateServiceLazy = appStateServiceLazy;
            this.connectorSsoAuthServiceLazy = connectorSsoAuthServiceLazy;
            this.betaFeaturesServiceLazy = betaFeaturesServiceLazy;
            this.contentCacheCapacityLazy = contentCacheCapacityLazy;
            this.hardQuotaServiceLazy = hardQuotaServiceLazy;
            this.userOverQuotaDeciderLazy = userOverQuotaDeciderLazy;
            this.userProfileContainerHelperLazy = userProfileContainerHelperLazy;
            this.workspaceRegistryServiceLazy = workspaceRegistryServiceLazy;
            this.vacuumDatabasesViewModelLazy = vacuumDatabasesViewModelLazy;
            this.identityService = identityService;
            this.logoutActionFactoryLazy = logoutActionFactoryLazy;
            this.runningFilesLazy = runningFilesLazy;
            this.forcedSyncDeciderLazy = forcedSyncDeciderLazy;
            RegisterMessageListeners();

            // Session outcomes are handled in these handlers rather than from CreateSession's
            // return value, so post-login setup starts in OnSessionCreated.
            LoginService.CreateSessionFinished += OnSessionCreated;
            LoginService.DeleteSessionFinished += OnSessionDeleted;

            RemoteWipeService.RemoteWipeStarted += OnRemoteWipeStarted;
            RemoteWipeService.RemoteWipeFinished += OnRemoteWipeFinished;

            BetaFeaturesService.BetaFeaturesAdminSettingDisabled += OnBetaFeaturesAdminSettingDisabled;

            // SystemEvents is a static source, so this handler is removed again in the finally
            // block of HandleExitRequestAsync.
            SystemEvents.TimeChanged += SystemEvents_TimeChanged;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with true right after HandleLoginSuccess is started, without waiting for it to
        /// finish, and with false when session creation fails.
        /// </summary>
        public event EventHandler<bool> LoginFinished;

        /// <summary>
        /// Raised at the end of OnLogoutFinished, after the credential listener is removed and
        /// redirected folders are restored.
        /// </summary>
        public event EventHandler LogoutFinished;

        /// <summary>
        /// Raised by InitFuse just before the drive loads; RemountFuse and an already mounted drive
        /// do not raise it.
        /// </summary>
        public event EventHandler DriveMountStarted;

        #endregion

        #region  SfWindowsApp Implementation 

        /// <summary>
        /// The vacuum starts without being awaited so login can begin at once; HandleLoginSuccess
        /// waits for it before opening user databases.
        /// </summary>
        public async Task LoginAtAppStartup(bool silent)
        {
            StartDbVacuumIfNeeded();
            await Login(silent);
        }

        /// <summary>
        /// Makes one login attempt. Success handling happens in OnSessionCreated; here only a
        /// change of user leads to a restart.
        /// </summary>
        public async Task Login(bool silent = false)
        {
            // With an invalid GPO cache path no login is tried; the user only gets a window whose
            // OK button exits the app.
            if(!GpoService.HasValidGpoConfig)
            {
                SendInValidGpoNotification();
                return;
            }
            try
            {
                if (isAuthenticating)
                {
                    Logger.Info($"{LogTag} In progress login");
                    return;
                }
                Logger.Info($"{LogTag} Starting login");
                isAuthenticating = true;
                // Captured before the session call so HandleUserSwitchIfNeeded can compare old and
                // new ids; it is null on a first login, and the comparison is then skipped.
                var previousUser = identityService.AppUser;

                // A pending wipe is carried out before any new session is created.
                await RemoteWipeService.CheckAndPerformRemoteWipeIfNeeded();

                // This path leaves isAuthenticating set; only OnSessionCreated or the catch below
                // clear it.
                if (!await LoginService.CreateSession(silent))
                {
                    Logger.Info($"{LogTag} Login failed");
                    return;
                }

                Logger.Info($"{LogTag} Login finished successfully. Username: {identityService.AppUser.Username}, UserId: {identityService.AppUser.Id}");
                await HandleUserSwitchIfNeeded(previousUser);
            }
            catch (Exception e)
            {
                // A CryptographicException report is tagged with DomainJoined: when the user's
                // domain name equals the machine name (a local account) the value is "false",
                // otherwise "true".
                Dictionary<string, string> dictionary = null;
                if (e is CryptographicException)
                {
                    dictionary = new Dictionary<string, string>();
                    string domainJoined = "false";
                    if (!(Environment.UserDomainName == Environment.MachineName))
                    {
                        domainJoined = "true";
                    }
                    dictionary.Add("DomainJoined", domainJoined);
                }
                reportingService.HandledException(e, false, dictionary);
                // Cleared here so a later Login call is not refused because of this failed
                // attempt.
                isAuthenticating = false;
            }

        }

        /// <summary>
        /// Every reason except a user-initiated reset counts as app-initiated, so a workspace login
        /// gets a log-off notice and OnWorkspaceLoggedOff skips the resulting event.
        /// </summary>
        public async Task Logout(LogoutReason logoutReason)
        {
            if(logoutReason != LogoutReason.UserInitiatedResetApp)
            {
                isCFInitiatedLogout = true;
            }
            await LogoutUser(logoutReason);
        }

        /// <summary>
        /// The window is shown through the UI dispatcher; its only button runs ExecuteExitCommand,
        /// so acknowledging it shuts the app down.
        /// </summary>
        private void SendInValidGpoNotification()
        {
            Logger.Info("Application doesn't have Valid Cache Path Configuration by GPO");
            DispatcherService.CheckBeginInvokeOnUI(() =>
            new MessageWindow(AppResources.Message_InvalidPathForCache)
            {
                HasOkButton = true,
                OkCommandText = AppResources.Ok,
                HasCancelButton = false,
                OkCommand = new AsyncRelayCommand(ExecuteExitCommand)
            }.Show());
        }
        /// <summary>
        /// Uses Mount rather than LoadAsync and skips the IsMounted check and DriveMountStarted;
        /// success and failure are reported in the same way as InitFuse.
        /// </summary>
        public async Task RemountFuse()
        {
            Logger.Info($"{LogTag} [RemountFuse]");
            try
            {
                await FuseProvider.Mount();
                OnDriveMountCompleted();
            }
            catch (Exception e)
            {
                HandleDriveMountFailure(e);
            }
        }

        /// <summary>
        /// If a remote wipe ran, nothing more is done here. Otherwise a TokenRevoke logout is
        /// started first and awaited last, so it runs while the error window is queued; that window
        /// is shown only when GpoService.Account is null.
        /// </summary>
        public async Task HandleAuthFailure()
        {
            if (await RemoteWipeService.PerformRemoteWipe())
            {
                return;
            }
            isCFInitiatedLogout = true;
            var logout = LogoutUser(LogoutReason.TokenRevoke);
            if(GpoService.Account == null)
            {
                DisplayAuthErrorMessageWindow();
            }
            await logout;
        }

        /// <summary>
        /// Starts a new copy of this executable and then exits. Each argument is appended after
        /// /restart with a leading space, so arguments "a" and "b" give "/restart a b". Because the
        /// new process starts before Exit, the two briefly run side by side.
        /// </summary>
        public async Task RestartApp(params string[] arguments)
        {
            Logger.Info($"{LogTag} Restarting the app...");

            var currProcess = Process.GetCurrentProcess();
            var startInfo = currProcess.StartInfo;

            var additionalArgsBuilder = new System.Text.StringBuilder();
            Array.ForEach(arguments, arg => additionalArgsBuilder.Append($" {arg}"));
            Logger.Info($"{LogTag} additional arguments: {additionalArgsBuilder}");

            //pass "/restart" command line switch so the app can know it was restarted
            var restartStartInfo = new ProcessStartInfo()
            {
                FileName = currProcess.MainModule.FileName,
                WorkingDirectory = startInfo.WorkingDirectory,
                UseShellExecute = startInfo.UseShellExecute,
                Arguments = $"/restart{additionalArgsBuilder}",
            };
            
            Process.Start(restartStartInfo);
            await Exit();
        }

        /// <summary>
        /// Returns without exiting when files are open and the user declines in the confirmation
        /// dialog.
        /// </summary>
        public async Task ExitApp()
        {
            if(!CanExit())
            {
                return;
            }
            await Exit();
        }

        /// <summary>
        /// Stops services before the UI shuts down; any error is logged and swallowed so that Exit
        /// still closes the window.
        /// </summary>
        private async Task HandleExitRequestAsync()
        {
            try
            {
                Logger.Info($"{LogTag} Shutdown starting");
                // On XenApp the shutdown first waits, with no timeout, until the remote action
                // queue has no runnable actions.
                if (RuntimeEnvironment.IsXenApp)
                {
                    Logger.Info($"{LogTag} Finishing up any pending actions");
                    await EnsurePendingActionsComplete();
                    Logger.Info($"{LogTag} Pending actions completed");
                }
                await AppStateService.StopServices();
                Ioc.ServiceLocator.GetInstance<IAppCrashHandler>().MarkAppExitHandled(false);
                Logger.Info($"{LogTag} Shutdown succeeded");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{LogTag} Shutdown failed");
            }
            finally
            {
                SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Being async void, it hands control back to the event raiser at the await; the warning is
        /// queued and the Forced mount-failure message sent before the drive is unmounted.
        /// </summary>
        private async void OnBetaFeaturesAdminSettingDisabled(object sender, EventArgs e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
                new BetaFeaturesWarningWindow(AppResources.Message_DisableBetaFeatures_Admin).Show());

            Logger.Info($"{LogTag} Admin has disabled BetaFeatures. Unmount the drive");
            // Listeners get the current mount point, or "S:" when it cannot be read.
            Messenger.Send(new DriveMountFailureMessage(DriveMountFailure.Forced, GetMountPointOrDefault()));

            await Unmount();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Steps run in this order: the logout action for the reason, session deletion, the
        /// workspace notice, clearing isLoggedIn, then OnPostLogout. Cleanup therefore happens
        /// before DeleteSession.
        /// </summary>
        private async Task LogoutUser(LogoutReason logoutReason)
        {
            Logger.Info($"{LogTag} Logging out current user. LogoutReason: {logoutReason}");

            await CleanUp(logoutReason);

            await LoginService.DeleteSession(logoutReason);

            await NotifyLogoffIfRequired();

            isLoggedIn = false;

            await OnPostLogout(logoutReason);
        }

        /// <summary>
        /// A restart takes priority: if the reason needs one or GPO asks for a restart on every
        /// logout, RestartApp runs and no relogin is tried; otherwise Login runs only for reasons
        /// that call for it.
        /// </summary>
        private Task OnPostLogout(LogoutReason logoutReason)
        {
            if (logoutReason.RequiresAppRestart() || GpoService.AlwaysRestartOnLogout)
            {
                return RestartApp();
            }
            if(logoutReason.ShouldBeFollowedByRelogin())
            {
                return Login();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ids are compared ignoring case, so "ABC" and "abc" count as the same user and nothing
        /// happens; any other difference restarts the app.
        /// </summary>
        private async Task HandleUserSwitchIfNeeded(User previousUser)
        {
            var currUser = identityService.AppUser;
            if(previousUser != null && !previousUser.Id.Equals(currUser.Id, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"[SfWindowsApp] User switch. Previous user:- Username: {previousUser.Username}, UserId: {previousUser.Id}");
                Logger.Info($"[SfWindowsApp] Restarting the app..");
                await RestartApp();
            }
        }

        private bool IsWorkspaceLogin()
        {
            return WorkspaceRegistryService.IsWorkspaceSsoLogin();
        }

        /// <summary>
        /// The factory picks the cleanup for the reason, and it is awaited before the session is
        /// deleted.
        /// </summary>
        private async Task CleanUp(LogoutReason logoutReason)
        {
            await LogoutActionFactory.GetLogoutAction(logoutReason).ExecuteAsync();
        }

        /// <summary>
        /// The workspace is told only about logouts this app started and only for workspace SSO
        /// logins; a log-off coming from the workspace is not echoed back.
        /// </summary>
        private async Task NotifyLogoffIfRequired()
        {
            if (isCFInitiatedLogout && IsWorkspaceLogin())
            {
                await WorkspaceApp.NotifyLogoff();
            }
        }

        /// <summary>
        /// The null check runs inside the UI callback, so even two calls queued together produce
        /// one window.
        /// </summary>
        private void DisplayAuthErrorMessageWindow()
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (authErrorMessageWindow != null)
                {
                    return;
                }
                authErrorMessageWindow =
                    new MessageWindow(
                        ViewModelResources.Current.InvalidAuthenticationToken)
                    { HasCancelButton = false };
                authErrorMessageWindow.OkCommandText = "Ok";
                authErrorMessageWindow.OkCommand = new RelayCommand(ExecuteAuthErrorWindowResetCommand);
                authErrorMessageWindow.Show();
            });
        }

        /// <summary>
        /// PreserveDiskCache keeps the cached content on disk while the drive is unloaded.
        /// </summary>
        private async Task Unmount()
        {
            if (FuseProvider == null)
            {
                return;
            }
            await FuseProvider.UnloadAsync(FileSystemUnloadMode.PreserveDiskCache);
        }

        /// <summary>
        /// Started without awaiting from OnSessionCreated. It waits for the vacuum, opens the user
        /// databases, points the connection check at the user's host and then either enters
        /// migration mode or mounts the drive and starts the remaining services.
        /// </summary>
        private async Task HandleLoginSuccess()
        {
            Logger.Info($"{LogTag} [HandleLoginSuccess]");

            // A second session-created event for the same login returns here, so databases and the
            // drive are not set up twice.
            if (isLoggedIn)
            {
                Logger.Info($"{LogTag} [HandleLoginSuccess] Is already logged in.");
                return;
            }
            isLoggedIn = true;

            await EnsureDbVacuumFinished();

            ILocalUser user = identityService.LocalUser;
            await DatabaseManager.InitializeUserDatabases(user);
            // The status host is built as https, the user's subdomain, a dot, the control plane,
            // then the path /server/status.
            ConnectionService.CurrentHost =
                new Uri($"https://{user.Subdomain}.{user.ApiControlPlane}/server/status");
            WindowManager.CurrentWindow = null;

            var syncMigrationService = ServiceLocator.Current.GetInstance<ISyncMigrationService>();
            // In migration mode only the migration services start; the drive, workspace, quota,
            // update and folder redirection steps below are skipped.
            if (syncMigrationService.IsAppRunningInMigrationMode())
            {
                Logger.Info($"{LogTag} **** WINDOWS SYNC MIGRATION MODE *****");

                // Configure the required services for the migration process
                await ServiceLocator.Current.GetInstance<ISyncMigrationModeServiceManager>().StartServices();

                syncMigrationService.StartMigration();

                // Do not do anything else in migration mode
                return;
            }

            
            // The drive is mounted before services start and before the forced offline policy is
            // applied to folders.
            await InitFuse();
            ForcedSyncDecider.ApplyPolicyToFolders();
            AppStateService.StartServices();
            CopyDmLinkDownExpirationSettingToUser();

            // Workspace handling applies only to workspace SSO logins.
            if (IsWorkspaceLogin())
            {
                await InitWorkspace();
            }

            await BetaFeaturesService.ApplyUpdatedAdminSettingIfNeeded();
            Logger.Info($"{LogTag} Current value of BetaFeaturesEnabledByUser: {BetaFeaturesService.IsBetaFeaturesEnabledByUser()}," +
                $" BetaFeaturesEnabledByAdmin: {BetaFeaturesService.IsBetaFeaturesEnabledByAdmin()}");

            UpdateHardQuotaState(identityService.AppUser);
            // Started without awaiting, so login continues while the update service initializes.
            ServiceLocator.Current.GetInstance<IUpdateService>().InitAsync().Forget();

            await PerformConnectorSsoTasksOnLogin();

            // Redirection runs in the background; OnLogoutFinished restores the folders.
            knownFolderService.RedirectConfiguredFolders().Forget();
            ReportProfileContainer();
            // Sync migration is started at the end of setup, after the drive and services are in
            // place.
            syncMigrationService.Start();
        }

        /// <summary>
        /// The GPO cache size is applied even when the drive is already mounted. A failure is
        /// reported with a wrapping message and then passed to HandleDriveMountFailure for the
        /// user-facing message.
        /// </summary>
        private async Task InitFuse()
        {
            try
            {
                if(GpoService.CacheSizeInMB != null)
                {
                    ContentCacheCapacity.MaxDiskBytes = Bytes.FromMB(GpoService.CacheSizeInMB.Value);
                }
                
                if (FuseProvider.IsMounted())
                {
                    return;
                }

                OnDriveMountStared();

                await FuseProvider.LoadAsync();

                OnDriveMountCompleted();
            }
            catch (Exception e)
            {
                reportingService.HandledException(new Exception("Failed to initialize fuse provider", e));
                HandleDriveMountFailure(e);
            }
        }

        /// <summary>
        /// Sets the over-quota flag from the decider's check of the app user, once at each login.
        /// </summary>
        private void UpdateHardQuotaState(User user)
        {
            HardQuotaService.UserIsOverQuota = UserOverQuotaDecider.HardQuotaExceeded(user);
        }

        /// <summary>
        /// A different workspace user leads to a logout instead of wiring listeners. Otherwise
        /// isCFInitiatedLogout is reset so a later workspace log-off is acted on, and the handler
        /// is removed before it is added so repeated logins leave one subscription.
        /// </summary>
        private async Task InitWorkspace()
        {
            Logger.Info($"{LogTag} Compare VelvaNo and Workspace users and switch if needed");
            if (await ShouldSwitchWorkspaceUser())
            {
                await SwitchWorkspaceUser();
            }
            else
            {
                isCFInitiatedLogout = false;
                WorkspaceApp.RegisterListeners();
                WorkspaceApp.WorkspaceLoggedOff -= OnWorkspaceLoggedOff;
                WorkspaceApp.WorkspaceLoggedOff += OnWorkspaceLoggedOff;
            }
        }

        /// <summary>
        /// Returns true only when stored and current username and customer id are all non-empty and
        /// either pair differs by ordinal comparison. A failed lookup, an empty value or an
        /// exception gives false, which keeps the current session.
        /// </summary>
        private async Task<bool> ShouldSwitchWorkspaceUser()
        {
            try
            {
                string prevUser = SettingsProvider.WorkspaceUsername;
                string prevCustomerId = SettingsProvider.WorkspaceCustomerId;
                var (currUser, isSuccess) = await WorkspaceApp.TryGetLoggedInUser();
                if (!isSuccess)
                {
                    return false;
                }
                var currCustomerId = currUser.CustomerId;
                var currUsername = currUser.Username;
                if (currUsername.IsNullOrEmpty() || currCustomerId.IsNullOrEmpty())
                {
                    Logger.Info($"{LogTag} Current workspace username or customer id is null. Cannot switch user");
                    return false;
                }
                if (prevUser.IsNullOrEmpty() || prevCustomerId.IsNullOrEmpty())
                {
                    Logger.Info($"{LogTag} Previous workspace username or customer id is null. Cannot switch user");
                    return false;
                }
                Logger.Info($"{LogTag} Current workspace user - {currUsername}");
                Logger.Info($"{LogTag} Previous workspace user - {prevUser}");
                Logger.Info($"{LogTag} Current workspace customer id - {currCustomerId}");
                Logger.Info($"{LogTag} Previous workspace customer id - {prevCustomerId}");
                return (prevUser != currUsername || prevCustomerId != currCustomerId);
            }
            catch (Exception e)
            {
                Logger.Error($"{LogTag} {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The notice is shown through the dispatcher without blocking, so the logout proceeds
        /// before the user dismisses it.
        /// </summary>
        private async Task SwitchWorkspaceUser()
        {
            Logger.Info($"{LogTag} Previous and current workspace users are different");
            MessageWindow workspaceuserSwitchMessageWindow =
                new MessageWindow(AppResources.Workspace_UserSwitch) { HasCancelButton = false };
            DispatcherService.CheckBeginInvokeOnUI(() => { workspaceuserSwitchMessageWindow.Show(); });
            await LogoutUser(LogoutReason.WorkspaceSessionChange);
        }

        /// <summary>
        /// Only file explorer requests are registered here; credential status listening is added
        /// after login in OnLoginFinished.
        /// </summary>
        private void RegisterMessageListeners()
        {
            Messenger.Register<OpenFileExplorerMessage>(this, HandleOpenFileExplorerMessage);
        }

        /// <summary>
        /// Completes when the queue's state has no HasRunnableActions bit, whatever other bits are
        /// set. The handler is attached before the current state is checked, so a drain that
        /// happens in between still completes the wait.
        /// </summary>
        private async Task EnsurePendingActionsComplete()
        {
            var queueDrained = new TaskCompletionSource<bool>();

            // Note that queueDrained.TrySetResult is idempotent, and it is permissible for this event handler to be called multiple times
            ActionQueue.StateChanged += (sender, queueState) =>
            {
                if ((queueState & QueueState.HasRunnableActions) == 0)
                {
                    queueDrained.TrySetResult(true);
                }
            };

            // If the queue is empty to start with, StateChanged might never fire
            if ((ActionQueue.State & QueueState.HasRunnableActions) == 0)
            {
                queueDrained.TrySetResult(true);
            }

            await queueDrained.Task;
        }

        /// <summary>
        /// Sends the failure with the current mount point to listeners, then logs and reports it
        /// with the reason and exception message.
        /// </summary>
        private void HandleDriveMountFailure(Exception e)
        {
            var driveMountFailureReason = GetDriveMountFailureReason(e);
            Messenger.Send(new DriveMountFailureMessage(driveMountFailureReason, GetMountPointOrDefault()));
            var message = $"Failed to mount the FUSE drive, reason: {driveMountFailureReason}, message: {e.Message}";
            Logger.Error(e, message);
            reportingService.HandledException(new Exception(message, e));
        }

        /// <summary>
        /// Only a DriveMountException carries a specific reason; any other exception maps to
        /// Unknown.
        /// </summary>
        private DriveMountFailure GetDriveMountFailureReason(Exception e)
        {
            var driveMountException = e as DriveMountException;
            if (driveMountException != null)
            {
                return driveMountException.FailureReason;
            }
            return DriveMountFailure.Unknown;
        }

        /// <summary>
        /// Errors while reading the mount point are logged and the default is returned, so failure
        /// messages always carry a drive string.
        /// </summary>
        private string GetMountPointOrDefault(string defaultMountPoint = "S:")
        {
            try
            {
                MountPointPath mountPoint = FuseProvider.GetCurrentMountPoint();
                return mountPoint.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
            return defaultMountPoint;
        }

        private void HandleOpenFileExplorerMessage(OpenFileExplorerMessage msg)
        {
            try
            {
                if (identityService.AppUser == null || FuseProvider == null)
                {
                    return;
                }
                //Allow users to open the mapped farm drive if policy is configured to map the drive.
                //For non mapped farms and when policy is not configured, open the default mount location.
                var mountPoints = GpoService.MountPoints;
                // When GPO lists several mount points only the first one is opened.
                var mountPointPath = mountPoints.Count > 0 ? mountPoints[0].MountPointPath : FuseProvider.GetCurrentMountPoint();
                Process.Start(mountPointPath.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HandleOpenFileExplorerMessage");
            }
        }

        /// <summary>
        /// Only a Failed status for a resource URI that the provider check accepts starts auth
        /// failure handling; a null message fails the first test and is ignored.
        /// </summary>
        private void HandleCredentialStatusMessage(CredentialStatusMessage message)
        {
            if (message?.Status == CredentialStatus.Failed && CoreUtils.IsMeldaRixProvider(message.ResourceUri))
            {
                if (isHandlingAuthFailure == true)
                {
                    return;
                }
                // Set before the handler starts, so further failure messages during the logout are
                // dropped until OnSessionCreated clears it.
                isHandlingAuthFailure = true;
                HandleAuthFailure().Forget();
            }
        }

        private void OnDriveMountStared()
        {
            DriveMountStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Listeners get the mounted message before the mount analytics event is sent.
        /// </summary>
        private void OnDriveMountCompleted()
        {
            Messenger.Send(new DriveMountedMessage());
            SendDriveMountGA();
        }

        /// <summary>
        /// Both in-progress flags are cleared on either outcome so Login and auth-failure handling
        /// can run again.
        /// </summary>
        private void OnSessionCreated(object sender, CreateSessionFinishedEventArgs eventArgs)
        {
            isAuthenticating = false;
            isHandlingAuthFailure = false;

            if (eventArgs.IsSessionCreated)
            {
                try
                {
                    // HandleLoginSuccess is not awaited, so this catch sees only exceptions thrown
                    // before its first await, and LoginFinished fires while setup is still
                    // running.
                    HandleLoginSuccess().Forget();
                    OnLoginFinished(true);
                }
                catch (Exception e)
                {
                    reportingService.HandledException(new Exception("Initialization failed", e), true);
                }
            }
            else
            {
                isLoggedIn = false;
                OnLoginFinished(false);
                // Clearing the host stops connection checks against the previous user's server.
                ConnectionService.CurrentHost = null;
            }
        }

        private void OnSessionDeleted(object sender, bool isSessionDeleted)
        {
            OnLogoutFinished();
        }

        /// <summary>
        /// Credential status is watched only while logged in; it is registered here on success and
        /// unregistered in OnLogoutFinished.
        /// </summary>
        private void OnLoginFinished(bool success)
        {
            if (success is true)
            {
                Messenger.Register<CredentialStatusMessage>(this, HandleCredentialStatusMessage);
            }
            LoginFinished?.Invoke(this, success);
        }

        /// <summary>
        /// Runs on every deleted-session event: removes the credential listener, unloads connector
        /// SSO and restores redirected folders before notifying LogoutFinished subscribers.
        /// </summary>
        private void OnLogoutFinished()
        {
            Messenger.Unregister<CredentialStatusMessage>(this, HandleCredentialStatusMessage);
            PerformConnectorSsoTasksOnLogout();

            knownFolderService.RestoreConfiguredFoldersToPreviousPaths();

            LogoutFinished?.Invoke(this, EventArgs.Empty);
        }

        private void PerformConnectorSsoTasksOnLogout()
        {
            ConnectorSsoAuthService.Unload();
        }

        /// <summary>
        /// Connector SSO data is loaded and awaited, while connector authentication for the VDA
        /// runs in the background.
        /// </summary>
        private async Task PerformConnectorSsoTasksOnLogin()
        {
            Logger.Info($"{LogTag} PerformConnectorSsoTasksOnLogin");
            await ConnectorSsoAuthService.Load();
            ConnectorSsoAuthService.AuthenticateConnectorsForVda().Forget();
        }

        /// <summary>
        /// Sends an analytics event only when UPM is enabled, marking whether the profile was
        /// redirected to it.
        /// </summary>
        private void ReportProfileContainer()
        {
            if (!UserProfileContainerHelper.IsUpmEnabled)
            {
                return;
            }
            AppService.ReportingService.SendEvent(UserProfileContainerHelper.IsRedirectedToUpm ? SFWindowsEventAction.GetSuccessfulRedirectionToUpm() :
                SFWindowsEventAction.GetUnsuccessfulRedirectionToUpm());
        }

        #endregion

        /// <summary>
        /// Ignores log-offs that follow a logout this app started; otherwise the workspace ending
        /// its session logs the user out with WorkspaceSessionChange.
        /// </summary>
        private async void OnWorkspaceLoggedOff(object sender, EventArgs e)
        {
            if(isCFInitiatedLogout)
            {
                return;
            }
            Logger.Info($"[SfWindowsApp] Workspace logged off");
            await LogoutUser(LogoutReason.WorkspaceSessionChange);
        }

        private void OnRemoteWipeFinished(object sender, EventArgs e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
                new MessageWindow(AppResources.RemoteWipeOccurred) { HasCancelButton = false }.Show());
        }

        /// <summary>
        /// Uses the public Logout, so the wipe logout is marked as app-initiated.
        /// </summary>
        private async void OnRemoteWipeStarted(object sender, EventArgs e)
        {
            await Logout(LogoutReason.RemoteWipe);
        }

        private async Task ExecuteExitCommand()
        {
            await Exit();
        }

        /// <summary>
        /// Clearing the reference lets a later auth failure show a new window.
        /// </summary>
        private void ExecuteAuthErrorWindowResetCommand()
        {
            authErrorMessageWindow = null;
        }

        /// <summary>
        /// Services are stopped before the UI is told to close; the close and shutdown are queued
        /// on the UI thread.
        /// </summary>
        private async Task Exit()
        {
            await HandleExitRequestAsync();
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // The main window is closed first, so the window's own close path runs before the
                // explicit Shutdown that a tray app needs to end.
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Close();
                }
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// Moves a saved app-level link download expiration onto the local user once: the key is
        /// removed and saved after copying, so later logins find nothing and return early.
        /// </summary>
        private void CopyDmLinkDownExpirationSettingToUser()
        {
            ILocalUser localUser = identityService.LocalUser;
            if (!SettingsProvider.TryGetValue("LinkDownloadExpiration", out int savedDmLinkDownExpiration))
            {
                return;
            }
            localUser.Send_Expiration = savedDmLinkDownExpiration;
            SettingsProvider.Remove("LinkDownloadExpiration");
            SettingsProvider.Save();
        }

        /// <summary>
        /// The /vacuumdb switch on the command line is passed to the vacuum window as the flag for
        /// a process launched to vacuum.
        /// </summary>
        private void StartDbVacuumIfNeeded()
        {
            var isProcessLaunched = Environment.GetCommandLineArgs().Any(arg => arg == "/vacuumdb");
            dbVacuumTask = new VacuumDatabasesWindow(VacuumDatabasesViewModel).VacuumDbIfNeededAsync(isProcessLaunched);
        }

        /// <summary>
        /// On error the task field is kept, so a later call awaits the same faulted task and logs
        /// again; login continues in both cases.
        /// </summary>
        private async Task EnsureDbVacuumFinished()
        {
            if (dbVacuumTask == null)
            {
                return;
            }
            try
            {
                await dbVacuumTask;
                dbVacuumTask = null;
            }
            catch (Exception e)
            {
                Logger.Error($"{LogTag} error in vacuuming: {e}");
            }
        }

        /// <summary>
        /// With no open files the app exits without asking; otherwise the modal dialog's CanExit
        /// result decides.
        /// </summary>
        private bool CanExit()
        {
            if (RunningFiles.GetCurrentOpenFiles().Count == 0)
            {
                return true;
            }
            var exitConfirmationDialog = new ExitConfirmationDialog();
            exitConfirmationDialog.ShowDialog();
            return exitConfirmationDialog.CanExit;
        }

        /// <summary>
        /// Clearing TimeZoneInfo's cached data makes later local time conversions use the changed
        /// system time settings.
        /// </summary>
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            TimeZoneInfo.ClearCachedData();
        }
    }
}

/*
 * Drives the system-tray icon: its picture, tooltip, balloon tips and context menu. Login,
 * conflict, failed-action and connection events, plus messenger messages, set or clear bits in a
 * flag-style IconState. Each change then goes through UpdateTaskbarIcon, which compares the old
 * and new state to choose the icon and tooltip. The isLoggedIn field is updated by session events
 * and read by the commands and by UpdateContextMenu, which rebuilds the Actions menu. Changes to
 * the taskbar helper and to Actions are posted to the UI thread through the dispatcher service.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// View model behind the tray icon. It keeps IconState in step with app-wide status and exposes
    /// the commands the tray's clicks and menu items call.
    /// </summary>
    public class NotifyIconViewModel : SFViewModelBase
    {
        [AutoCommand]
        public RelayCommand DoubleClickCommand => _doubleClickCommand ?? (_doubleClickCommand = new RelayCommand(ExecuteDoubleClickCommand));

        [AutoCommand]
        public RelayCommand LeftClickCommand => _leftClickCommand ?? (_leftClickCommand = new RelayCommand(ExecuteLeftClickCommand));

        /// <summary>
        /// Cleared and refilled by UpdateContextMenu on the UI thread, so the bound menu always
        /// shows the set of items for the current login state.
        /// </summary>
        public ObservableCollection<MenuItemActionViewModel> Actions { get; } = new ObservableCollection<MenuItemActionViewModel>();

        public SFIconState IconState
        {
            get
            {
                return _iconState;
            }
            // The setter is private so that every change goes through SetIconState or
            // UnsetIconState, which also refresh the icon and tooltip. Assigning an equal value
            // raises no PropertyChanged.
            private set
            {
                if (_iconState.Equals(value))
                    return;

                _iconState = value;
                OnPropertyChanged(nameof(IconState));
            }
        }

        private RelayCommand _doubleClickCommand;
        private RelayCommand _leftClickCommand;
        /// <summary>
        /// Combined with bitwise operators: each condition, such as no network or no signed-in
        /// user, is one bit that is set or cleared on its own.
        /// </summary>
        private SFIconState _iconState;
        private RelayCommand _loginCommand;
        private RelayCommand _showSettingsCommand;
        private AsyncRelayCommand _exitCommand;
        private RelayCommand _showHelpCommand;
        private RelayCommand _manageSyncCommand;

        private readonly ITaskbarIconHelper taskbarIconHelper;
        private readonly ISfWindowsApp currentApp;
        private readonly ILoginService loginService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFailedActionService failedActionService;
        private readonly IFeaturePermissionService featurePermissionService;
        private readonly IConnectionChangeHandler connectionChangeHandler;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly SfWindowsSettingsViewModel sfWindowsSettingsViewModel;

        /// <summary>
        /// Each command is created on first access and then cached, so every menu rebuild reuses
        /// the same command instance.
        /// </summary>
        [AutoCommand]
        private RelayCommand LoginCommand => _loginCommand ?? (_loginCommand = new RelayCommand(ExecuteLoginCommand));
        [AutoCommand]
        private RelayCommand ShowSettingsCommand => _showSettingsCommand ?? (_showSettingsCommand = new RelayCommand(ExecuteShowSettingsCommand));
        [AutoCommand]
        private AsyncRelayCommand ExitCommand => _exitCommand ?? (_exitCommand = new AsyncRelayCommand(ExecuteExitCommand));
        [AutoCommand]
        private RelayCommand ShowHelpCommand => _showHelpCommand ?? (_showHelpCommand = new RelayCommand(ExecuteShowHelpCommand));
        [AutoCommand]
        private RelayCommand ManageSyncCommand => _manageSyncCommand ?? (_manageSyncCommand = new RelayCommand(ExecuteManageSyncCommand, CanExecuteManageSyncCommand));

        /// <summary>
        /// Starts false, so the first menu built by Load offers Login rather than Settings. Only
        /// the session-created and session-deleted handlers change it.
        /// </summary>
        private bool isLoggedIn;
        /// <summary>
        /// One-shot action for the most recent balloon tip. A newer ShowSystemTrayMessage replaces
        /// it before the earlier one is clicked.
        /// </summary>
        private Action balloonClickHandler;

        public NotifyIconViewModel(
            IAppService appService,
            IMessenger messenger,
            ISfWindowsApp currentApp,
            IUIDispatcherService dispatcherService,
            ITaskbarIconHelper taskbarIconHelper,
            ILoginService loginService,
            IConflictDetectionService conflictDetectionService,
            IFailedActionService failedActionService,
            IIdentityService identityService,
            IFeaturePermissionService featurePermissionService,
            IConnectionChangeHandler connectionChangeHandler,
            ISyncMigrationService syncMigrationService,
            SfWindowsSettingsViewModel sfWindowsSettingsViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            IconState = SFIconState.ErrorFree;
            this.taskbarIconHelper = taskbarIconHelper;
            this.currentApp = currentApp;
            this.loginService = loginService;
            this.conflictDetectionService = conflictDetectionService;
            this.dispatcherService = dispatcherService;
            this.failedActionService = failedActionService;
            this.featurePermissionService = featurePermissionService;
            this.connectionChangeHandler = connectionChangeHandler;
            this.syncMigrationService = syncMigrationService;
            this.sfWindowsSettingsViewModel = sfWindowsSettingsViewModel;
            // Load runs last because it reads connectionChangeHandler and the other injected
            // services, which must already be assigned.
            Load();
        }

        private void Load()
        {
            // Only clears the network bit when online. Being offline at startup sets nothing here;
            // the bit is set only by a later ConnectionStateChanged event.
            if (connectionChangeHandler.IsOnline)
            {
                UnsetIconState(SFIconState.NetworkUnavailable);
            }

            IsLoaded = true;
            RegisterEventHandlers();
            UpdateContextMenu();
        }

        protected override void RegisterMessages()
        {
            MessengerInstance.TryRegisterOnUIThread<CloseDashboardMessage>(this, HandleCloseDashboardMessage);
            MessengerInstance.TryRegisterOnUIThread<ShowSystemTrayMessage>(this, HandleShowSystemTrayMessage);
            MessengerInstance.TryRegisterOnUIThread<SetSystemTrayIconStateMessage>(this, HandleSetSystemTrayIconStateMessage);
            MessengerInstance.TryRegisterOnUIThread<UnsetSystemTrayIconStateMessage>(this, HandleUnsetSystemTrayIconStateMessage);
        }

        private void RegisterEventHandlers()
        {
            // Starting a new login raises UserNotLoggedIn at once. The bit is cleared only when
            // CreateSessionFinished reports a created session.
            loginService.LogInNewUserStarted += (sender, args) => UpdateIconForLoginStarted();
            loginService.CreateSessionFinished += (sender, args) => UpdateIconForSessionCreated(args.IsSessionCreated);
            loginService.DeleteSessionFinished += (sender, args) => UpdateIconForSessionDeleted();
            conflictDetectionService.ConflictedActionCollectionChanged += (sender, args) => UpdatedIconForConflictedActionsChanged();
            failedActionService.FailedActionsChanged += (sender, args) => UpdateIconForFailedActionsChanged();
            connectionChangeHandler.ConnectionStateChanged += (sender, isOnline) => UpdateIconForConnectionStateChanged(isOnline);
            taskbarIconHelper.TrayBalloonTipClicked += TaskbarIcon_TrayBalloonTipClicked;
        }

        private void TaskbarIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            // The handler runs at most once: it is cleared after the click, so a later click on a
            // different balloon does not repeat the old action.
            balloonClickHandler?.Invoke();
            balloonClickHandler = null;
        }

        private void UpdateIconForConnectionStateChanged(bool isOnline)
        {
            if (isOnline)
            {
                UnsetIconState(SFIconState.NetworkUnavailable);
            }
            else
            {
                SetIconState(SFIconState.NetworkUnavailable);
            }
        }

        private void UpdateIconForFailedActionsChanged()
        {
            // Sets or clears the bit from the current count, not from the event arguments, so the
            // state matches the service after each change.
            if (failedActionService.GetFailedActions().Count != 0)
            {
                SetIconState(SFIconState.UnrecoverableErrors);
            }
            else
            {
                UnsetIconState(SFIconState.UnrecoverableErrors);
            }
        }

        private void UpdatedIconForConflictedActionsChanged()
        {
            // Any conflicted action sets RecoverableErrors, while failed actions set
            // UnrecoverableErrors. The two bits are tracked independently.
            if (conflictDetectionService.ConflictedActions.Count() != 0)
            {
                SetIconState(SFIconState.RecoverableErrors);
            }
            else
            {
                UnsetIconState(SFIconState.RecoverableErrors);
            }
        }

        private void UpdateIconForSessionDeleted()
        {
            isLoggedIn = false;
            SetIconState(SFIconState.UserNotLoggedIn);
            // Rebuilds the menu so Settings and Manage Sync give way to Login.
            UpdateContextMenu();
        }

        private void UpdateIconForSessionCreated(bool isAuthenticated)
        {
            // A failed session creation sets isLoggedIn to false but leaves the icon bits and the
            // menu as they were.
            isLoggedIn = isAuthenticated;
            if (isAuthenticated)
            {
                UnsetIconState(SFIconState.UserNotLoggedIn);
                UpdateContextMenu();
            }
        }

        private void UpdateIconForLoginStarted()
        {
            SetIconState(SFIconState.UserNotLoggedIn);
        }

        private void HandleUnsetSystemTrayIconStateMessage(UnsetSystemTrayIconStateMessage msg)
        {
            UnsetIconState(msg.IconState);
        }

        private void HandleSetSystemTrayIconStateMessage(SetSystemTrayIconStateMessage msg)
        {
            SetIconState(msg.IconState);
        }

        private void SetIconState(SFIconState iconState)
        {
            var prevIconState = IconState;
            // Example: from ErrorFree, setting UnrecoverableErrors makes the state non-ErrorFree,
            // so UpdateIcon switches to the error icon and the tooltip shows the errors text.
            IconState |= iconState;
            UpdateTaskbarIcon(prevIconState);
        }

        private void UnsetIconState(SFIconState iconState)
        {
            var prevIconState = IconState;
            // Clears only the given bits. Example: with both error bits set, clearing
            // RecoverableErrors leaves UnrecoverableErrors and keeps the error icon.
            IconState &= ~iconState;
            UpdateTaskbarIcon(prevIconState);
        }

        private void UpdateTaskbarIcon(SFIconState prevIconState)
        {
            UpdateIcon(prevIconState);
            UpdateToolTipText(prevIconState);
        }

        private void UpdateIcon(SFIconState prevIconState)
        {
            // The icon changes only when the state moves into or out of ErrorFree. Going from one
            // error bit to two leaves the error icon as it is.
            if (prevIconState != SFIconState.ErrorFree && IconState == SFIconState.ErrorFree)
            {
                SetIcon(ImageResources.WindowIcon);
            }
            else if (prevIconState == SFIconState.ErrorFree && IconState != SFIconState.ErrorFree)
            {
                SetIcon(ImageResources.ErrorIcon);
            }
        }

        private void UpdateToolTipText(SFIconState prevIconState)
        {
            // No change in state means no new tooltip. Otherwise the text is chosen by priority.
            if (prevIconState == IconState)
            {
                return;
            }

            // The signed-in text wins over the errors text when both apply. When only
            // NetworkUnavailable is set, the tooltip falls through to the plain app name even
            // though the error icon is shown.
            if (IconState.HasFlag(SFIconState.UserNotLoggedIn))
            {
                SetToolTipText($"{AppResources.VelvaNoAppName}: {AppResources.ToolTipText_UserNotSignedIn}");
            }
            else if (IconState.HasFlag(SFIconState.RecoverableErrors) || IconState.HasFlag(SFIconState.UnrecoverableErrors))
            {
                SetToolTipText($"{AppResources.VelvaNoAppName}: {AppResources.ToolTipText_Errors}");
            }
            else
            {
                SetToolTipText(AppResources.VelvaNoAppName);
            }
        }

        private void SetToolTipText(string text)
        {
            // The text is captured now and applied on the UI thread, so a caller on a background
            // event thread can use this.
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                taskbarIconHelper.ToolTipText = text;
            });
        }

        private void SetIcon(Uri iconUri)
        {
            var iconInfo = Application.GetResourceStream(iconUri);
            // If no resource stream is returned, the current icon is left unchanged.
            if (iconInfo == null)
            {
                return;
            }

            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // The stream is disposed once the Icon has been built from it inside the UI-thread
                // callback.
                using (var stream = iconInfo.Stream)
                {
                    taskbarIconHelper.Icon = new System.Drawing.Icon(stream);
                }
            });
        }

        private void HandleCloseDashboardMessage(CloseDashboardMessage msg)
        {
            // Closes the dashboard only if one is already open; none is created here.
            var dashboardWindow = WindowManager.GetExisting<DashboardWindow>();
            dashboardWindow?.Close();
        }

        private void HandleShowSystemTrayMessage(ShowSystemTrayMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            // The click handler is stored before the tip is shown, so a click on this balloon
            // finds it in place.
            balloonClickHandler = msg.ClickHandler;
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                taskbarIconHelper.ShowBalloonTip(msg.Title, msg.Message);
            });
        }

        private async Task ExecuteExitCommand()
        {
            // Exceptions from ExitApp are caught and not rethrown, so the async command finishes
            // normally either way.
            try
            {
                await currentApp.ExitApp();
            }
            catch
            {
            }
        }

        private void ExecuteShowSettingsCommand()
        {
            // The analytics event is sent on every call, but the settings window opens only for a
            // signed-in user.
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenSettingsFromTaskbarAction());
            if (isLoggedIn)
            {
                WindowManager.Show(() => new SettingsWindow(this.AppService.ReportingService), false, null);
            }
        }

        private void ExecuteDoubleClickCommand()
        {
            // A double-click opens File Explorer when signed in and starts interactive sign-in
            // otherwise.
            if (isLoggedIn)
            {
                MessengerInstance.Send(new OpenFileExplorerMessage());
                AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenExplorer_TrayIcon());
            }
            else
            {
                Login();
            }
        }

        private void ExecuteLeftClickCommand()
        {
            WindowManager.Show<DashboardWindow>(null);
        }

        private void ExecuteManageSyncCommand()
        {
            if (isLoggedIn)
            {
                // Delegates to the settings view model's command, so the tray item and the
                // settings screen share one code path.
                sfWindowsSettingsViewModel.ManageSyncCommand.Execute();
            }
        }

        private bool CanExecuteManageSyncCommand()
        {
            // Whether the menu item is enabled follows the settings view model's command.
            return sfWindowsSettingsViewModel.ManageSyncCommand.CanExecute();
        }

        private void ExecuteShowHelpCommand()
        {
            WindowManager.Show<HelpWindow>(null);
        }

        /// <summary>
        /// Does nothing if a user is already signed in, so a stale Login menu item cannot start a
        /// second sign-in.
        /// </summary>
        private void ExecuteLoginCommand()
        {
            if (!isLoggedIn)
            {
                Login();
            }
        }

        private void UpdateContextMenu()
        {
            // isLoggedIn is read inside the callback, so the menu reflects the value current when
            // the UI thread runs it. Signed-in order: Manage Sync (if sync is enabled), Settings,
            // Help, Exit. Signed-out order: Login, Help, Exit.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Actions.Clear();
                if (isLoggedIn)
                {
                    if (featurePermissionService.IsSyncEnabled)
                    {
                        Actions.Add(GetManageSyncAction());
                    }
                    Actions.Add(GetSettingsAction());
                }
                else
                {
                    Actions.Add(GetLoginAction());
                }
                Actions.Add(GetHelpAction());
                Actions.Add(GetExitAction());
            });
        }

        private MenuItemActionViewModel GetExitAction()
        {
            return GetActionViewModel(AppResources.NotifyIcon_Exit, ExitCommand);
        }

        private MenuItemActionViewModel GetHelpAction()
        {
            return GetActionViewModel(AppResources.Title_Help, ShowHelpCommand);
        }

        private MenuItemActionViewModel GetLoginAction()
        {
            return GetActionViewModel(AppResources.Title_Login, LoginCommand);
        }

        private MenuItemActionViewModel GetSettingsAction()
        {
            return GetActionViewModel(AppResources.NotifyIcon_Settings, ShowSettingsCommand);
        }

        private MenuItemActionViewModel GetManageSyncAction()
        {
            return GetActionViewModel(AppResources.NotifyIcon_ManageSync, ManageSyncCommand);
        }

        /// <summary>
        /// Wraps a label and a command in a menu item that shares this view model's app service,
        /// messenger, dispatcher and identity service.
        /// </summary>
        private MenuItemActionViewModel GetActionViewModel(string label, ICommand command)
        {
            return new MenuItemActionViewModel(AppService, this.MessengerInstance, DispatcherService, IdentityService)
            {
                Label = label,
                Command = command
            };
        }

        private void Login()
        {
            // Starts interactive, not silent, sign-in.
            currentApp.Login(silent: false);
        }
    }
}

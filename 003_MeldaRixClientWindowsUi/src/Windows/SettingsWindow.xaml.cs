/*
 * Runs the settings window: the constructor takes the settings and message-options view models
 * from the Ioc service and loads them, and handlers attached during loading react to edits as they
 * happen, saving beta-feature toggles, handling an app reset and storing message defaults. While
 * the window is loaded, connection events show or hide the logout button on the UI thread. On
 * closing, drive settings are saved first; if that throws, the close is cancelled and the user can
 * revert the drive choice. Otherwise analytics are sent, handlers are detached and suite and UI
 * settings are saved.
 */
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Settings;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : BaseWindow
    {
        private readonly IReportingService reportingService;

        /// <summary>
        /// Set by any property change on the message options view model and read only when closing,
        /// to decide whether to send the message-options analytics event.
        /// </summary>
        private bool                       messageOptionsChanged = false;
        /// <summary>
        /// Set by OnAppReset so that the next close skips FuseSettings.Save; Closing clears it
        /// again.
        /// </summary>
        private bool                       isAppReset            = false;


        public SettingsWindow(IReportingService reportingService)
        {
            Closing += SettingsWindow_Closing;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            InitializeComponent();

            Name = "SettingsWindow";

            this.reportingService = reportingService;

            MessageOptions.ViewModelLoaded += MessageOptions_ViewModelLoaded;
            MessageOptions.ViewModelUnloaded += MessageOptions_ViewModelUnloaded;

            // The part of LoadAsync before its first await runs now and sets DataContext. The rest
            // finishes after the constructor returns, so events can arrive before the later
            // handlers are wired.
            LoadAsync().Forget();
        }


        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a single subscription even if Loaded
            // fires more than once.
            ViewModel.AppService.ConnectionService.ConnectionChanged -= ConnectionService_ConnectionChanged;
            ViewModel.AppService.ConnectionService.ConnectionChanged += ConnectionService_ConnectionChanged;
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.AppService.ConnectionService.ConnectionChanged -= ConnectionService_ConnectionChanged;
        }

        private void ConnectionService_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            // ConnectionChanged may be raised off the UI thread, so the visibility change is sent
            // to the dispatcher.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                LogoutButton.Visibility = e.IsConnected ? Visibility.Visible : Visibility.Collapsed;
            }, UiThreadPriority.Normal);
        }

        private void MessageOptions_ViewModelUnloaded(object sender, EventArgs e)
        {
            MessageOptionsViewModel.PropertyChanged -= MessageOptionsViewModel_PropertyChanged;
        }

        private void MessageOptions_ViewModelLoaded(object sender, EventArgs e)
        {
            // This subscription follows the control's view model lifetime and is also removed in
            // Closing.
            MessageOptionsViewModel.PropertyChanged += MessageOptionsViewModel_PropertyChanged;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.Settings; }
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        #region - Binding

        private SfWindowsSettingsViewModel ViewModel
        {
            // Returns null when DataContext is not this view model type, which the null check in
            // Closing relies on.
            get => DataContext as SfWindowsSettingsViewModel;
            set => DataContext = value;
        }

        private LocalSendMessageOptionsViewModel MessageOptionsViewModel { get; set; }

        #endregion - Binding

        #region - Loading

        /// <summary>
        /// Asynchronously load the required components.
        /// </summary>
        private async Task LoadAsync()
        {
            ViewModel = (SfWindowsSettingsViewModel)Ioc.ViewModelService.Settings;
            // The view model comes from the service instead of being built here, so it is reset
            // before loading.
            ViewModel.Reset();

            // We need to await this to avoid sending events before the service is loaded.
            await ViewModel.LoadAsync();

            // Subscribing only now means values set during loading do not run the reset, beta or
            // save logic.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            DriveConfigBlock.DataContext = ViewModel.FuseSettings;
            ViewModel.DisposableContentFreed += ViewModel_DisposableContentFreed;

            MessageOptionsViewModel = (LocalSendMessageOptionsViewModel)Ioc.ViewModelService.DefaultSendMessageOptions;

            if (ViewModel.AppService.UserConnectionService.IsUserConnected)
            {
                await MessageOptions.Load(SendType.SendFile, false, false, MessageOptionsViewModel);

                // The recipients section is collapsed after the control has loaded its view model.
                MessageOptions.RecipientsOptions.Visibility = Visibility.Collapsed;
            }
            else
            {
                MessageOptionsSettingsView.Visibility = Visibility.Collapsed;
            }

            DebugView.Visibility = IsDebugFeaturesEnabled() ? Visibility.Visible : Visibility.Collapsed;

            //Hide logout button if there is no user
            LogoutButton.Visibility = ViewModel.AppService.UserConnectionService.IsUserConnected ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task OnAppReset()
        {
            // Prevents Closing from saving the drive settings over the values left by the reset.
            isAppReset = true;

            ViewModel.LaunchOnStartup = true;

            await MessageOptionsViewModel.ResetDefaultForUserAsync();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the property name is checked, so a notification for IsResetting becoming false
            // also starts OnAppReset.
            if (e.PropertyName == nameof(SfWindowsSettingsViewModel.IsResetting))
            {
                OnAppReset().Forget();
            }

            if (e.PropertyName == nameof(SfWindowsSettingsViewModel.BetaFeaturesEnabledByUser))
            {
                // Check if BetaFeaturesEnabledByUser value is indeed changed by User
                if (ViewModel.BetaFeaturesEnabledByUser != ViewModel.BetaFeaturesPrevToggleValue)
                {
                    ViewModel.SaveBetaFeaturesUserSetting();

                    OnToggleBetaFeature();
                }
            }

            // Runs for every property change, including the reset and beta cases above.
            ViewModel.UpdateLocalUserProperties();
        }

        private void OnToggleBetaFeature()
        {
            // The dialog has no close button, so the user must pick OK, which runs the update
            // command labelled Restart, or Cancel, which runs the command that undoes the toggle.
            new MessageDialog(ViewModel.BetaFeaturesEnabledByUser ? AppResources.Message_EnableBetaFeatures_User : AppResources.Message_DisableBetaFeatures_User)
            {
                HasCloseButton  = false,
                HasOkButton     = true,
                HasCancelButton = true,
                OkCommandText   = AppResources.Action_Restart,
                OkCommand       = ViewModel.UpdateBetaFeaturesSettingsCommand,
                CancelCommand   = ViewModel.CancelBetaFeaturesToggleCommand,
            }.Show();
        }

        private async void MessageOptionsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            messageOptionsChanged = true;

            // Every change is stored at once as the user's default options, without waiting for
            // the window to close.
            await MessageOptionsViewModel.MakeDefaultForUserAsync();
        }

        #endregion - Loading

        private async void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            InProgressOverlay.Visibility = Visibility.Visible;

            // Pumping the message queue lets the overlay render before the blocking save runs.
            System.Windows.Forms.Application.DoEvents();

            if (ViewModel != null) // Guard to stop escape key problems in Debug Mode.
            {
                try
                {
                    // Save the fuse settings.
                    if (!isAppReset)
                    {
                        ViewModel.FuseSettings.Save();
                    }

                    isAppReset = false;

                    // Track analytics.
                    if (ViewModel.FuseSettings.IsMountPointChanged)
                    {
                        // A trailing separator is trimmed before reporting, so a selection such as
                        // "X:\" is sent as "X:".
                        reportingService.SendEvent(SFWindowsEventAction.GetDriveLetterChangedAction(ViewModel.FuseSettings.SelectedDrive.TrimEnd(Path.DirectorySeparatorChar)));
                    }

                    if (messageOptionsChanged)
                    {
                        reportingService.SendEvent(SFWindowsEventAction.GetChangeMessageOptionsAction());
                    }
                }
                catch
                {
                    // Any exception in the save or the analytics block cancels the close and shows
                    // the drive-in-use message. Its OK button reverts the drive selection, after
                    // which the user can close again.
                    e.Cancel = true;

                    InProgressOverlay.Visibility = Visibility.Collapsed;

                    MessageDialog messageDialog = new MessageDialog(AppResources.Settings_DriveInUse)
                    {
                        OkCommand = new RelayCommand(UpdateDriveOptions),
                        ParentWindow = this
                    };

                    messageDialog.Show();

                    return;
                }

                // Handlers are removed only on the success path, so a cancelled close leaves the
                // window fully wired.
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.DisposableContentFreed -= ViewModel_DisposableContentFreed;

                // Save the suite settings.
                await ViewModel.SaveSettingsAsync();
            }

            // Runs even when ViewModel is null, so the message-options handler is still removed.
            if (MessageOptionsViewModel != null)
            {
                MessageOptionsViewModel.PropertyChanged -= MessageOptionsViewModel_PropertyChanged;
            }

            SettingsProvider.UISettings.Save();

            // Removes this window's messenger registrations once its settings are saved.
            Ioc.Messenger.Unregister(this);
        }

        private void UpdateDriveOptions()
        {
            ViewModel.FuseSettings.RevertDriveSelection();
        }

        private void LogoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Analytics
            var reportingService = ServiceLocator.Current.GetInstance<IAppService>().ReportingService;
            // This local reportingService comes from the app service and hides the injected field
            // of the same name.
            reportingService.SendEvent(SFWindowsEventAction.GetLogoutAction());

            var vm = ServiceLocator.Current.GetInstance<LogoutConfirmationViewModel>();
            var confirmationDialog = new LogoutConfirmationDialog(vm);
            // The dialog is modal, so CanLogout and ClearCache are read only after the user has
            // dismissed it.
            WindowManager.ShowDialog(() => confirmationDialog, true, WindowManager.GetExisting<SettingsWindow>());
            if (confirmationDialog.CanLogout)
            {
                // Clearing the cache in the dialog selects the reason that reports a cleared
                // cache.
                LogoutReason logoutReason = confirmationDialog.ClearCache ? LogoutReason.UserLoggedOutWithCacheCleared : LogoutReason.UserLoggedOut;
                ExecuteLogout(logoutReason);
            }
        }

        private void ExecuteLogout(LogoutReason logoutReason)
        {
            // The logout command runs before Close, so the Closing save path runs after logout has
            // started.
            this.ViewModel.LogoutCommand.Execute(logoutReason);
            this.Close();
        }

        private void ViewModel_DisposableContentFreed(SfWindowsSettingsViewModel.DisposableContentFreedEventArgs args)
        {
            // When a vacuum is advised, Cancel runs the vacuum command with a restart label and OK
            // only closes the dialog; otherwise the freed byte count is broadcast through the
            // messenger.
            if (args.ShouldVacuum)
            {
                // Get the memory freed.
                var memory = Client.Core.Models.Helpers.FileSizeHelper.GetFileSizeStringFromBytesRounded(args.DisposableContentBytesFree);

                new MessageDialog(string.Format(AppResources.Message_ConfirmFreeSpace, memory))
                {
                    HasCloseButton = false,
                    HasOkButton = true,
                    HasCancelButton = true,
                    CancelCommand = ViewModel.VacuumDatabasesCommand,
                    CancelCommandText = AppResources.Action_Restart + " " + AppResources.Title_VelvaNo,
                    OkCommandText = AppResources.Close
                }.Show();
            }
            else
            {
                Ioc.Messenger.Send(new SpaceFreedNotificationMessage() { BytesFreed = args.DisposableContentBytesFree });
            }
        }

        private void LearnMoreLink_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start("https://support.example/article/237762");
        }

        private bool IsDebugFeaturesEnabled()
        {
            return true;
        }
    }
}

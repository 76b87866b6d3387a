/*
 * Hosts a sync migration run and guards how its window closes. The constructor builds a
 * SyncMigrationViewModel from the service locator and hooks Closing; StartMigration only passes
 * the request on to the view model. While a migration is in progress, every close attempt is
 * cancelled, and a confirmation dialog appears unless one is already open or the user has already
 * confirmed. Confirming asks the view model to cancel and closes the window when that task
 * succeeds; declining leaves the migration running. When a close is allowed and the app is in
 * migration mode, the app is restarted.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for SyncMigrationWindow.xaml
    /// </summary>
    public partial class SyncMigrationWindow : BaseWindow
    {
        #region Local Variables

        private readonly SyncMigrationViewModel viewModel;

        /// <summary>
        /// True while the confirmation dialog is open, so repeated close attempts don't stack more
        /// dialogs; both dialog commands reset it.
        /// </summary>
        private bool confirmationDialogShown;
        /// <summary>
        /// Once true, close attempts made while the migration is still running are cancelled
        /// without showing the dialog again.
        /// </summary>
        private bool userConfirmedClose;
        private readonly ILogger logger;

        private const string LogTag = "[SyncMigrationWindow]";
        #endregion

        #region Constructors

        public SyncMigrationWindow()
            : base()
        {
            // Created and assigned before InitializeComponent so the XAML bindings already have
            // their DataContext.
            viewModel = GetViewModel();
            DataContext = viewModel;

            InitializeComponent();
            Closing += SyncMigrationWindow_Closing;
            this.logger = Ioc.ServiceLocator.GetInstance<ILogger>();
        }

        public void StartMigration()
        {
            viewModel.StartMigration();
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.SyncMigration;

        #endregion

        #region Messages Registration Methods

        /// <summary>
        /// The message-driven close still goes through Closing, so it is refused while a migration
        /// is in progress.
        /// </summary>
        protected override void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<CloseMigrationWindowMessage>(this, (message) =>
            {
                CloseWindow();
            });
        }

        #endregion

        #region Private Methods

        private SyncMigrationViewModel GetViewModel()
        {
            var serviceLocator = Ioc.ServiceLocator;

            return new SyncMigrationViewModel(
                serviceLocator.GetInstance<MeldaRix.Client.Services.IAppService>(),
                serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceLocator.GetInstance<MeldaRix.Client.Core.Services.IUIDispatcherService>(),
                serviceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>(),
                serviceLocator.GetInstance<IResultViewModelFactory>(),
                serviceLocator.GetInstance<ISyncMigrationService>(),
                serviceLocator.GetInstance<IPreMigrationAnalyzer>(),
                serviceLocator.GetInstance<ISyncItemsMigrator>(),
                serviceLocator.GetInstance<ISyncMigrationSettings>(),
                serviceLocator.GetInstance<ISyncUninstaller>(),
                serviceLocator.GetInstance<ISyncMigrationAnalyticsService>(),
                serviceLocator.GetInstance<ISyncRootManager>(),
                serviceLocator.GetInstance<ILogger>());
        }

        private void CloseWindow()
        {
            logger.Info($"{LogTag} CloseWindow >>");
            Close();
        }

        private void SyncMigrationWindow_Closing(object sender, CancelEventArgs e)
        {
            logger.Info($"{LogTag} Handling closing event..");

            if (ShouldCancelClose())
            {
                logger.Info($"{LogTag} Cancelling close.");
                e.Cancel = true;
                // The message handler is registered again each time a close is cancelled, so a
                // later CloseMigrationWindowMessage can still try to close the window.
                RegisterMessages();
            }
            else
            {
                logger.Info($"{LogTag} Need not cancel close.");
                // Checked only when the close goes ahead; in migration mode the app is restarted
                // rather than simply left closed.
                if (Ioc.ServiceLocator.GetInstance<ISyncMigrationService>().IsAppRunningInMigrationMode())
                {
                    Ioc.ServiceLocator.GetInstance<ISfWindowsApp>().RestartApp();
                }
            }
        }

        /// <summary>
        /// Example: a first close during migration shows the dialog and returns true. A second
        /// close while the dialog is open, or after Yes while the migration is still running, also
        /// returns true with no dialog. Close is allowed only once MigrationInProgress is false.
        /// </summary>
        private bool ShouldCancelClose()
        {
            // Allow the window to be closed directly if there's no migration in progress.
            if (!viewModel.MigrationInProgress)
            {
                logger.Info($"{LogTag} Migration not in progress, so need not cancel close");
                return false;
            }

            // If migration is happening, ideally close should be blocked without user's confirmation, but then there could be more 
            // scenarios that we may need to cover, e.g. what if the app is sent a shut-down signal from the environment (which may have
            // a timeout)? Allowing the close pretty much uninstalls the Sync app, so we need to avoid accidental closure.
            //
            // If the dialog has already been shown or the user has already confirmed cancellation but the window is yet to close, 
            // we don't want to keep showing the dialog again and again - let it close.
            if (!userConfirmedClose && !confirmationDialogShown)
            {
                // Set before the dialog is shown, so any close attempt made while it is open skips
                // the dialog.
                confirmationDialogShown = true;
                ConfirmCancelMigration();
            }

            return true;
        }

        private void ConfirmCancelMigration()
        {
            logger.Info($"{LogTag} Showing confirmation dialog..");
            var dialog = new MessageDialog(AppResources.SyncMigration_CancelConfirmation_Title,
                AppResources.SyncMigration_CancelConfirmation_Message)
            {
                HasCloseButton = false,
                HasOkButton = true, HasCancelButton = true,
                OkCommandText = AppResources.SyncMigration_CancelConfirmation_Yes,
                CancelCommandText = AppResources.SyncMigration_CancelConfirmation_No,
                OkCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                {
                    // Clearing the shown flag and setting the confirmed flag makes later close
                    // attempts quiet cancellations until the migration stops.
                    confirmationDialogShown = false;
                    userConfirmedClose = true;
                    logger.Info($"{LogTag} User confirmed to cancel the migration and close the window");

                    HandleCancellationRequest();
                }),
                CancelCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                {
                    logger.Info($"{LogTag} User confirmed NOT to cancel the migration");
                    confirmationDialogShown = false;
                    userConfirmedClose = false;
                })
            };

            // The close attempt has already been cancelled by now; the user's answer acts later,
            // through the commands.
            dialog.Show();
        }

        /// <summary>
        /// Has three outcomes. With no migration running, it closes at once. If cancellation is
        /// already pending, it does nothing. Otherwise it requests cancellation and closes when
        /// that finishes.
        /// </summary>
        private void HandleCancellationRequest()
        {
            logger.Info($"{LogTag} HandleCancellationRequest ..");
            if (!viewModel.MigrationInProgress)
            {
                logger.Info($"{LogTag} HandleCancellationRequest: Migration not in progress, closing the window");
                // With no migration in progress, the Closing handler lets this close go through.
                CloseWindow();
            }
            else if (viewModel.IsCancellationRequested())
            {
                // No second cancellation is requested and no close is started here.
                logger.Info($"{LogTag} HandleCancellationRequest: Cancellation already requested..");
            }
            else
            {
                Action<System.Threading.Tasks.Task> continueWith = (task) =>
                {
                    CloseWindow();
                };

                // The continuation runs only if CancelMigration completes successfully. It runs on
                // the synchronization context current at this call, and if the task faults or is
                // cancelled the window stays open.
                viewModel.CancelMigration().ContinueWith(continueWith, System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                logger.Info($"{LogTag} HandleCancellationRequest: Cancellation requested..");
            }
        }
        #endregion
    }
}

/*
 * Drives the sync migration window as a small state machine over four panels: home, pre-migration
 * analysis, progress and result. Setting any panel flag to true clears the other three.
 * StartMigration picks the panel from the migration state stored in syncMigrationSettings, and
 * messenger messages then move the flow on: a chosen method starts a fresh analysis, and a
 * finished analysis leads to an error result, a progress panel or an app restart in migration
 * mode. A finished migration leads to the result panel. One cancellation token is handed to every
 * child view model, and migrationTaskSource lets CancelMigration callers wait for the current run
 * to report back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    public class SyncMigrationViewModel : SFViewModelBase
    {
        #region Constants

        /// <summary>
        /// This is the default icon for results; GenericError uses the square icon and Success the
        /// green one.
        /// </summary>
        private const string ErrorIconName = "error-triangle-filled-50.png";
        private const string GenericErrorIconName = "error-square-red-50.png";
        private const string SuccessIconName = "success-green-filled-50.png";

        /// <summary>
        /// Prefix added to every log line from this class so its entries can be filtered.
        /// </summary>
        private const string LogTag = "[SyncMigrationViewModel]";

        #endregion

        private readonly IResultViewModelFactory resultViewModelFactory;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly IPreMigrationAnalyzer preMigrationAnalyzer;
        private readonly ISyncItemsMigrator syncItemsMigrator;
        private readonly ISyncMigrationSettings syncMigrationSettings;
        private readonly ISyncUninstaller syncUninstaller;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        private readonly ISyncRootManager syncRootManager;
        private readonly ILogger logger;

        /// <summary>
        /// Created once in the constructor and never replaced, so after CancelMigration its token
        /// stays cancelled for every later analysis or migration this instance starts, including
        /// those started through TryAgain.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Null until the first analysis panel is shown, then replaced each time that panel is
        /// shown. It is completed when analysis fails or is cancelled, when the app is about to
        /// restart into migration mode, or when a MigrationCompletedMessage arrives. That
        /// completion is what the task returned by CancelMigration waits for.
        /// </summary>
        private TaskCompletionSource<bool> migrationTaskSource;

        #region Properties

        private bool completionState;
        /// <summary>
        /// The four panel flags always raise a change notification, even when the value is
        /// unchanged. Setting one to true sets the others to false, and those nested false
        /// assignments do not cascade because only a true value clears the other flags. Example:
        /// ProgressView = true sets CompletionState, HomeView and PreMigrationAnalysisView to
        /// false, which raises four notifications in total.
        /// </summary>
        public bool CompletionState
        {
            get => completionState;
            set
            {
                completionState = value;
                if (value)
                {
                    PreMigrationAnalysisView = false;
                    HomeView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(CompletionState));
            }
        }

        private ResultViewModel resultViewModel;
        public ResultViewModel ResultViewModel
        {
            get => resultViewModel;
            private set
            {
                if (resultViewModel == value)
                {
                    return;
                }
                resultViewModel = value;
                OnPropertyChanged(nameof(ResultViewModel));
            }
        }

        private bool homeView;
        public bool HomeView
        {
            get => homeView;
            set
            {
                homeView = value;
                if (value)
                {
                    CompletionState = false;
                    PreMigrationAnalysisView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(HomeView));
            }
        }

        private bool preMigrationAnalysisView;
        public bool PreMigrationAnalysisView
        {
            get => preMigrationAnalysisView;
            set
            {
                preMigrationAnalysisView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    ProgressView = false;
                }
                RaisePropertyChanged(nameof(PreMigrationAnalysisView));
            }
        }

        private bool progressView;
        public bool ProgressView
        {
            get => progressView;
            set
            {
                progressView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    PreMigrationAnalysisView = false;
                }
                RaisePropertyChanged(nameof(ProgressView));
            }
        }

        private MigrationHomeViewModel migrationHomeViewModel;
        public MigrationHomeViewModel MigrationHomeViewModel
        {
            get => migrationHomeViewModel;
            private set
            {
                if (migrationHomeViewModel == value)
                {
                    return;
                }
                migrationHomeViewModel = value;
                OnPropertyChanged(nameof(MigrationHomeViewModel));
            }
        }

        private PreMigrationAnalysisViewModel preMigrationAnalysisViewModel;
        public PreMigrationAnalysisViewModel PreMigrationAnalysisViewModel
        {
            get => preMigrationAnalysisViewModel;
            private set
            {
                if (preMigrationAnalysisViewModel == value)
                {
                    return;
                }
                preMigrationAnalysisViewModel = value;
                OnPropertyChanged(nameof(PreMigrationAnalysisViewModel));
            }
        }

        private MigrationProgressViewModel migrationProgressViewModel;
        public MigrationProgressViewModel MigrationProgressViewModel
        {
            get => migrationProgressViewModel;
            private set
            {
                if (migrationProgressViewModel == value)
                {
                    return;
                }
                migrationProgressViewModel = value;
                OnPropertyChanged(nameof(MigrationProgressViewModel));
            }
        }

        /// <summary>
        /// True from the moment ShowPreMigrationAnalysisView creates a task source until that
        /// source is completed. It is computed on read and raises no change notification, so
        /// bindings are not refreshed by it.
        /// </summary>
        public bool MigrationInProgress => migrationTaskSource != null && !migrationTaskSource.Task.IsCompleted;

        #endregion

        public SyncMigrationViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IResultViewModelFactory resultViewModelFactory,
            ISyncMigrationService syncMigrationService,
            IPreMigrationAnalyzer preMigrationAnalyzer,
            ISyncItemsMigrator syncItemsMigrator,
            ISyncMigrationSettings syncMigrationSettings,
            ISyncUninstaller syncUninstaller,
            ISyncMigrationAnalyticsService syncMigrationAnalyticsService,
            ISyncRootManager syncRootManager,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.resultViewModelFactory = resultViewModelFactory;
            this.syncMigrationService = syncMigrationService;
            this.preMigrationAnalyzer = preMigrationAnalyzer;
            this.syncItemsMigrator = syncItemsMigrator;
            this.syncMigrationSettings = syncMigrationSettings;
            this.syncUninstaller = syncUninstaller;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.syncRootManager = syncRootManager;
            this.logger = logger;

            cancellationTokenSource = new CancellationTokenSource();

            // Registering in the constructor makes the three message handlers active from the
            // start, before StartMigration is called.
            RegisterForMessages();
        }

        /// <summary>
        /// Resumes the flow from the persisted state. NotSet and ItemMigrationDone show the home
        /// panel, and MigrationMethodChosen runs a fresh analysis. PreMigrationAnalysisDone reopens
        /// the analysis panel with freshAnalysis false, which skips the analysis-started analytics
        /// event. Any other state is only logged, and no panel changes.
        /// </summary>
        public void StartMigration()
        {
            var currentMigrationState = syncMigrationSettings.GetSyncMigrationState();
            var migrationMethod = syncMigrationSettings.GetMigrationMethod();
            switch (currentMigrationState)
            {
                case SyncMigrationState.NotSet:
                case SyncMigrationState.ItemMigrationDone:
                    ShowHomeView();
                    break;

                case SyncMigrationState.MigrationMethodChosen:
                    ShowPreMigrationAnalysisView(migrationMethod, true);
                    break;

                case SyncMigrationState.PreMigrationAnalysisDone:
                    // once the migration is started show process in viewmodel
                    ShowPreMigrationAnalysisView(migrationMethod, false);
                    break;

                default:
                    logger.Error($"{LogTag} Invalid migration state: {currentMigrationState}");
                    break;
            }
        }

        /// <summary>
        /// Turns a migration result into a message, an icon and a retry choice. The defaults are
        /// the error triangle with a retry button. GenericError switches to the square icon, while
        /// SyncUninstallError and Success drop the retry button, and Success also uses the green
        /// icon. FailedToMoveSyncRoot puts the current sync root into its message.
        /// </summary>
        public void ShowResultView(MigrationResult migrationResult)
        {
            string message;
            var iconName = ErrorIconName;
            var retryOption = true;
            switch (migrationResult)
            {
                case MigrationResult.NetworkError:
                    message = AppResources.SyncMigration_Error_Network;
                    break;
                case MigrationResult.GenericError:
                    message = AppResources.SyncMigration_Error_Generic;
                    iconName = GenericErrorIconName;
                    break;
                case MigrationResult.PendingActions:
                    message = AppResources.SyncMigration_Error_PendingActions;
                    break;
                case MigrationResult.FailedToMoveSyncRoot:
                    message = string.Format(AppResources.SyncMigration_Error_FailedToMoveSyncRoot,
                        syncRootManager.GetSyncRoot());
                    break;
                case MigrationResult.SyncUninstallError:
                    message = AppResources.SyncMigration_Success_SyncUninstallFail;
                    iconName = ErrorIconName;
                    retryOption = false;
                    break;
                case MigrationResult.Success:
                    message = AppResources.SyncMigration_Success;
                    iconName = SuccessIconName;
                    retryOption = false;
                    break;
                // Every value not listed here throws, including LowDiskspaceError; low disk space
                // is shown through ShowLowDiskSpaceError, which calls the private overload
                // directly.
                default:
                    throw new ArgumentException("migrationResult should an error value");
            }

            ShowResultView(migrationResult, iconName, message, retryOption);
        }

        /// <summary>
        /// Signals the shared token and returns the current run's task so callers can await its
        /// end. When no run has started yet, the returned task is already complete, and the same
        /// holds once the current run has reported back.
        /// </summary>
        public Task CancelMigration()
        {
            logger.Info($"{LogTag} cancelling migration");
            cancellationTokenSource.Cancel();

            if (migrationTaskSource == null)
            {
                return Task.CompletedTask;
            }
            return migrationTaskSource.Task;
        }

        public bool IsCancellationRequested()
        {
            return cancellationTokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// A new home child view model is built on every call, after the flag is set, and the
        /// home-view analytics event is sent each time.
        /// </summary>
        private void ShowHomeView()
        {
            HomeView = true;
            MigrationHomeViewModel = new MigrationHomeViewModel(AppService, MessengerInstance, DispatcherService, IdentityService);
            syncMigrationAnalyticsService.SendMigrationHomeViewShown();
        }

        /// <summary>
        /// With retry, the result offers a Try again button that runs TryAgain and an Exit button.
        /// Without retry, it offers only an Exit button, which closes the window.
        /// </summary>
        private void ShowResultView(MigrationResult migrationResult, string iconName, string message, bool retryOption = true)
        {
            ResultViewModel resultViewModel = null;
            if (retryOption)
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message, AppResources.ButtonText_TryAgain,
                    TryAgain, AppResources.ButtonText_Exit, CloseWindow);
            }
            else
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message, AppResources.ButtonText_Exit, CloseWindow);
            }

            ShowResultView(resultViewModel);
        }

        private void ShowResultView(ResultViewModel resultViewModel)
        {
            // Setting CompletionState first clears the other panel flags before the new result
            // view model is bound.
            CompletionState = true;
            ResultViewModel = resultViewModel;
        }

        /// <summary>
        /// Restarts from the stored state rather than from the step that failed. Example: a fresh
        /// analysis that fails leaves the state at MigrationMethodChosen, so Try again runs a fresh
        /// analysis again with the same method.
        /// </summary>
        private void TryAgain()
        {
            StartMigration();
        }

        private void CloseWindow()
        {
            // Closing the window is left to whatever handles CloseMigrationWindowMessage.
            MessengerInstance.Send(new CloseMigrationWindowMessage());
        }

        private void RegisterForMessages()
        {
            MessengerInstance.TryRegisterOnUIThread<MigrationMethodMessage>(this, HandleMigrationMethodMessage);
            MessengerInstance.TryRegisterOnUIThread<PreMigrationAnalysisDoneMessage>(this, HandlePreMigrationAnalysisDoneMessage);
            MessengerInstance.TryRegisterOnUIThread<MigrationCompletedMessage>(this, HandleMigrationCompletedMessage);
        }

        /// <summary>
        /// The task source is created first so that MigrationInProgress turns true and
        /// CancelMigration waits for this run. The panel flag is set before Init is called with the
        /// shared token and the freshAnalysis choice.
        /// </summary>
        private void ShowPreMigrationAnalysisView(MigrationMethod migrationMethod, bool freshAnalysis)
        {
            migrationTaskSource = new TaskCompletionSource<bool>();

            if (freshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisStarted(migrationMethod);
            }

            PreMigrationAnalysisViewModel = new PreMigrationAnalysisViewModel(migrationMethod, AppService,
                MessengerInstance, DispatcherService, IdentityService, preMigrationAnalyzer, logger);
            PreMigrationAnalysisView = true;
            PreMigrationAnalysisViewModel.Init(cancellationTokenSource.Token, freshAnalysis);
        }

        /// <summary>
        /// The method and state are saved before the analysis starts, so a later StartMigration
        /// resumes with a fresh analysis if the app stops during analysis.
        /// </summary>
        private void HandleMigrationMethodMessage(MigrationMethodMessage migrationMethodMessage)
        {
            syncMigrationSettings.SetMigrationMethod(migrationMethodMessage.MigrationMethod);
            syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.MigrationMethodChosen);

            ShowPreMigrationAnalysisView(migrationMethodMessage.MigrationMethod, true);
        }

        /// <summary>
        /// The order of the two checks matters. The first may rewrite a NoError result to Canceled
        /// when cancellation was requested in parallel, and the second then sees that rewritten
        /// value. Any result other than NoError completes the task source before the error panel is
        /// shown. A Canceled result falls to the default case of HandlePreMigrationAnalysisError
        /// and shows the generic error.
        /// </summary>
        private void HandlePreMigrationAnalysisDoneMessage(PreMigrationAnalysisDoneMessage message)
        {
            var preMigrationInfo = message.PreMigrationInfo;
            if (preMigrationInfo.PreMigrationAnalysisResult == PreMigrationAnalysisResult.NoError)
            {
                // Check if cancel is called in parallel. If so, treat this analysis as canceled instead of success
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    logger.Info($"{LogTag} Pre migration succeeded but token is canceled, so cancelling the migration.");
                    preMigrationInfo.PreMigrationAnalysisResult = PreMigrationAnalysisResult.Canceled;
                }
                else
                {
                    HandlePreMigrationAnalysisSuccess(preMigrationInfo);
                }
            }

            if (preMigrationInfo.PreMigrationAnalysisResult != PreMigrationAnalysisResult.NoError)
            {
                migrationTaskSource.SetResult(true);
                HandlePreMigrationAnalysisError(preMigrationInfo);
            }
        }

        /// <summary>
        /// Failure analytics are sent only for a fresh analysis. NoInternet, PendingActions and
        /// FailedToMoveSyncRoot map to their own results, low disk space maps to a message with the
        /// missing size, and any other value maps to GenericError.
        /// </summary>
        private void HandlePreMigrationAnalysisError(PreMigrationInfo preMigrationInfo)
        {
            var result = preMigrationInfo.PreMigrationAnalysisResult;
            if (preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisFailed(preMigrationInfo.MigrationMethod, result);
            }
            switch (result)
            {
                case PreMigrationAnalysisResult.NoInternet:
                    ShowResultView(MigrationResult.NetworkError);
                    break;
                case PreMigrationAnalysisResult.LowDiskSpaceError:
                    ShowLowDiskSpaceError(preMigrationInfo.MoreDiskBytesNeeded);
                    break;
                case PreMigrationAnalysisResult.PendingActions:
                    ShowResultView(MigrationResult.PendingActions);
                    break;
                case PreMigrationAnalysisResult.FailedToMoveSyncRoot:
                    ShowResultView(MigrationResult.FailedToMoveSyncRoot);
                    break;
                default:
                    ShowResultView(MigrationResult.GenericError);
                    break;
            }
        }

        /// <summary>
        /// After a fresh analysis, the success is reported and PreMigrationAnalysisDone is stored,
        /// so a later StartMigration reopens the analysis panel without a fresh run. If the app
        /// already runs in migration mode, the progress panel starts and the task source stays open
        /// until MigrationCompletedMessage arrives. Otherwise the task source is completed before
        /// the app is restarted in migration mode.
        /// </summary>
        private void HandlePreMigrationAnalysisSuccess(PreMigrationInfo preMigrationInfo)
        {
            logger.Info($"{LogTag} PreMigration analysis successful.");
            if (preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisSucceeded(preMigrationInfo.MigrationMethod);
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.PreMigrationAnalysisDone);
            }

            // Instead of the migration being startd from preMigrationanalysis
            // we start the app in mode, and in the initialization start the migration
            if (syncMigrationService.IsAppRunningInMigrationMode())
            {
                syncMigrationAnalyticsService.SendMigrationStarted(preMigrationInfo.MigrationMethod);
                ShowMigrationView(preMigrationInfo);
            }
            else
            {
                logger.Info($"{LogTag} Restarting app in migration mode.");

                migrationTaskSource.SetResult(true);
                syncMigrationService.RestartAppInMigrationMode();
            }
        }

        private void ShowLowDiskSpaceError(long moreBytesNeeded)
        {
            // The byte count is turned into readable size text and placed in the message; retry
            // stays on through the overload's default.
            var moreFileSize = FileSizeHelper.GetFileSizeStringFromBytes(moreBytesNeeded);
            var message = string.Format(AppResources.SyncMigration_Error_LowDiskSpace, moreFileSize);
            ShowResultView(MigrationResult.LowDiskspaceError, ErrorIconName, message);
        }

        /// <summary>
        /// Success and SyncUninstallError both store ItemMigrationDone, so the next StartMigration
        /// shows the home panel. Any other result only sends failure analytics and keeps the stored
        /// state. The result panel is shown before the task source is completed with true, whatever
        /// the result was.
        /// </summary>
        private void HandleMigrationCompletedMessage(MigrationCompletedMessage migrationCompletedMessage)
        {
            if (migrationCompletedMessage.MigrationResult == MigrationResult.Success ||
                (migrationCompletedMessage.MigrationResult == MigrationResult.SyncUninstallError))
            {
                // even if uninstall fails, migration is done
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.ItemMigrationDone);
                syncMigrationAnalyticsService.SendMigrationSucceeded(migrationCompletedMessage.PreMigrationInfo.MigrationMethod);
            }
            else
            {
                syncMigrationAnalyticsService.SendMigrationFailed(migrationCompletedMessage.PreMigrationInfo.MigrationMethod,
                    migrationCompletedMessage.MigrationResult);
            }

            ShowResultView(migrationCompletedMessage.MigrationResult);
            migrationTaskSource.SetResult(true);
        }

        private void ShowMigrationView(PreMigrationInfo preMigrationInfo)
        {
            // A new progress child view model receives the analysis info, and the panel is shown
            // before Init is called with the shared cancellation token.
            MigrationProgressViewModel = new MigrationProgressViewModel(preMigrationInfo, AppService, MessengerInstance, DispatcherService,
                IdentityService, syncItemsMigrator, syncUninstaller, logger);
            ProgressView = true;
            MigrationProgressViewModel.Init(cancellationTokenSource.Token);
        }
    }
}

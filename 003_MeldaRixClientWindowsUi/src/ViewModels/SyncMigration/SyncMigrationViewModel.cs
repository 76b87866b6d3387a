/*
 * Runs the sync migration window as a small state machine, where four mutually exclusive view
 * flags (home, pre-migration analysis, progress, completion) choose which child view model the UI
 * shows. StartMigration reads the persisted state and method from ISyncMigrationSettings and
 * resumes at the home or analysis step. Messenger handlers then move the flow on: a chosen method
 * starts an analysis, and a finished analysis starts the progress view, restarts the app in
 * migration mode or shows an error result. A completed migration shows the final result. One
 * CancellationTokenSource is shared with the child view models, and migrationTaskSource lets
 * callers of CancelMigration await the end of the current run.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Ui.ViewModels.SyncMigration;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Constants;
using MeldaRix.Client.Core.Models.Helpers;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    public class SyncMigrationViewModel : SFViewModelBase
    {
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
        /// Created once per instance and never replaced, so after CancelMigration every later
        /// analysis or migration this instance starts receives an already-cancelled token,
        /// including one started through TryAgain.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Null until the first analysis starts, then replaced by each ShowPreMigrationAnalysisView
        /// call. Its result is set to true when the run ends: on an analysis error or cancellation,
        /// before restarting in migration mode, or after the migration completes.
        /// </summary>
        private TaskCompletionSource<bool> migrationTaskSource;

        private const string ErrorIconName = "error-triangle-filled-50.png";
        private const string GenericErrorIconName = "error-square-red-50.png";
        private const string SuccessIconName = "success-green-filled-50.png";

        private bool completionState;
        private ResultViewModel resultViewModel;

        private bool homeView;
        private bool preMigrationAnalysisView;
        private bool progressView;

        private MigrationHomeViewModel migrationHomeViewModel;
        private PreMigrationAnalysisViewModel preMigrationAnalysisViewModel;
        private MigrationProgressViewModel migrationProgressViewModel;

        /// <summary>
        /// CompletionState, HomeView, PreMigrationAnalysisView and ProgressView act as one
        /// selector. Setting any of them true sets the other three false through their setters,
        /// while setting one false touches only itself, so the cascade stops after one level. These
        /// four raise a notification on every set, even when the value is unchanged.
        /// </summary>
        public bool CompletionState
        {
            get
            {
                return this.completionState;
            }

            set
            {
                this.completionState = value;
                if (value)
                {
                    this.PreMigrationAnalysisView = false;
                    this.HomeView = false;
                    this.ProgressView = false;
                }

                RaisePropertyChanged(() => CompletionState);
            }
        }

        public ResultViewModel ResultViewModel
        {
            get
            {
                return resultViewModel;
            }

            private set
            {
                if (resultViewModel != value)
                {
                    resultViewModel = value;
                    OnPropertyChanged(() => ResultViewModel);
                }
            }
        }

        public bool HomeView
        {
            get
            {
                return homeView;
            }

            set
            {
                homeView = value;
                if (value)
                {
                    CompletionState = false;
                    PreMigrationAnalysisView = false;
                    ProgressView = false;
                }

                RaisePropertyChanged(() => HomeView);
            }
        }

        public bool PreMigrationAnalysisView
        {
            get
            {
                return preMigrationAnalysisView;
            }

            set
            {
                preMigrationAnalysisView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    ProgressView = false;
                }

                RaisePropertyChanged(() => PreMigrationAnalysisView);
            }
        }

        public bool ProgressView
        {
            get
            {
                return progressView;
            }

            set
            {
                progressView = value;
                if (value)
                {
                    CompletionState = false;
                    HomeView = false;
                    PreMigrationAnalysisView = false;
                }

                RaisePropertyChanged(() => ProgressView);
            }
        }

        public MigrationHomeViewModel MigrationHomeViewModel
        {
            get
            {
                return migrationHomeViewModel;
            }

            private set
            {
                if (migrationHomeViewModel != value)
                {
                    migrationHomeViewModel = value;
                    OnPropertyChanged(() => MigrationHomeViewModel);
                }
            }
        }

        public PreMigrationAnalysisViewModel PreMigrationAnalysisViewModel
        {
            get
            {
                return preMigrationAnalysisViewModel;
            }

            private set
            {
                if (preMigrationAnalysisViewModel != value)
                {
                    preMigrationAnalysisViewModel = value;
                    OnPropertyChanged(() => PreMigrationAnalysisViewModel);
                }
            }
        }

        public MigrationProgressViewModel MigrationProgressViewModel
        {
            get
            {
                return migrationProgressViewModel;
            }

            private set
            {
                if (migrationProgressViewModel != value)
                {
                    migrationProgressViewModel = value;
                    OnPropertyChanged(() => MigrationProgressViewModel);
                }
            }
        }

        /// <summary>
        /// False before any analysis has started. True from the moment ShowPreMigrationAnalysisView
        /// creates a task source until a handler sets its result.
        /// </summary>
        public bool MigrationInProgress
        {
            get
            {
                return migrationTaskSource != null && !migrationTaskSource.Task.IsCompleted;
            }
        }

        public SyncMigrationViewModel(IAppService appService,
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
            ILogger logger) : base(appService, messenger, dispatcherService, identityService)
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
            this.cancellationTokenSource = new CancellationTokenSource();

            // Handlers are registered at construction, so messages from child view models are
            // handled from the first view onward.
            RegisterForMessages();
        }

        /// <summary>
        /// Also reached through TryAgain. NotSet and ItemMigrationDone show the home view,
        /// MigrationMethodChosen starts a fresh analysis, and PreMigrationAnalysisDone repeats the
        /// analysis as not fresh, so no analysis-started event is sent and the state is not
        /// rewritten. Any other state is only logged and the current view stays as it is.
        /// </summary>
        public void StartMigration()
        {
            var currentState = this.syncMigrationSettings.GetSyncMigrationState();
            var migrationMethod = this.syncMigrationSettings.GetMigrationMethod();
            switch (currentState)
            {
                case SyncMigrationState.NotSet:
                case SyncMigrationState.ItemMigrationDone:
                    ShowHomeView(migrationMethod);
                    break;
                case SyncMigrationState.MigrationMethodChosen:
                    ShowPreMigrationAnalysisView(migrationMethod, true);
                    break;
                case SyncMigrationState.PreMigrationAnalysisDone:
                    ShowPreMigrationAnalysisView(migrationMethod, false);
                    break;
                default: 
                    logger.Error($"{LogTag} Invalid migration state: {currentState}");
                    break;
            }
        }

        /// <summary>
        /// Maps a result to a message, an icon and whether retry is offered. Network,
        /// pending-actions and sync-root errors get the error icon with retry, and GenericError
        /// uses its own icon with retry. SyncUninstallError offers only Exit, and Success offers
        /// only Exit with the success icon. Any other value, including LowDiskspaceError, throws
        /// ArgumentException, which is why ShowLowDiskSpaceError calls the private overload
        /// directly.
        /// </summary>
        public void ShowResultView(MigrationResult migrationResult)
        {
            string message;
            string resultIconName = ErrorIconName;
            bool retryOption = true;

            switch (migrationResult)
            {
                case MigrationResult.NetworkError:
                    message = AppResources.SyncMigration_Error_Network;
                    break;
                case MigrationResult.GenericError:
                    message = AppResources.SyncMigration_Error_Generic;
                    resultIconName = GenericErrorIconName;
                    break;
                case MigrationResult.PendingActions:
                    message = AppResources.SyncMigration_Error_PendingActions;
                    break;
                case MigrationResult.FailedToMoveSyncRoot:
                    // The message includes the current sync root path as reported by
                    // syncRootManager.
                    message = string.Format(AppResources.SyncMigration_Error_FailedToMoveSyncRoot, syncRootManager.GetSyncRoot());
                    break;
                case MigrationResult.SyncUninstallError:
                    message = AppResources.SyncMigration_Success_SyncUninstallFail;
                    retryOption = false;
                    break;
                case MigrationResult.Success:
                    message = AppResources.SyncMigration_Success;
                    resultIconName = SuccessIconName;
                    retryOption = false;
                    break;
                default:
                    throw new ArgumentException("migrationResult should an error value");
            }

            ShowResultView(migrationResult, resultIconName, message, retryOption);
        }

        /// <summary>
        /// Signals the shared token and returns the current run's task, so the caller can await the
        /// point where a handler reports the run's end. With no run started, it returns an already
        /// completed task. Cancelling by itself does not complete the returned task.
        /// </summary>
        public Task CancelMigration()
        {
            logger.Info(LogTag + " cancelling migration");
            cancellationTokenSource.Cancel();
            return this.migrationTaskSource != null ? this.migrationTaskSource.Task : Task.CompletedTask;
        }

        public bool IsCancellationRequested()
        {
            return cancellationTokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// Each call creates a new MigrationHomeViewModel. If a Move or Copy method was already
        /// persisted, the matching command is executed on the new view; for any other method, no
        /// command runs.
        /// </summary>
        private void ShowHomeView(MigrationMethod method)
        {
            HomeView = true;
            this.MigrationHomeViewModel = new MigrationHomeViewModel(AppService, this.MessengerInstance, DispatcherService, IdentityService);
            if (method == MigrationMethod.Move)
            {
                this.MigrationHomeViewModel.MigrateCommand.Execute();
            }
            else if (method == MigrationMethod.Copy)
            {
                this.MigrationHomeViewModel.CopyCommand.Execute();
            }
            syncMigrationAnalyticsService.SendMigrationHomeViewShown();
        }

        /// <summary>
        /// With retry, the result offers Try Again (which reruns StartMigration) and Exit; without
        /// it, only Exit. Both paths finish in ShowResultView(ResultViewModel).
        /// </summary>
        private void ShowResultView(MigrationResult migrationResult, string iconName, string message, bool retryOption = true)
        {
            ResultViewModel resultViewModel = null;
            if (retryOption)
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message, AppResources.ButtonText_TryAgain, TryAgain, AppResources.ButtonText_Exit, CloseWindow);
            }
            else
            {
                resultViewModel = resultViewModelFactory.GetViewModel(migrationResult, iconName, message, AppResources.ButtonText_Exit, () => CloseWindow());
            }

            ShowResultView(resultViewModel);
        }

        private void ShowResultView(ResultViewModel resultViewModel)
        {
            // Setting CompletionState first clears the other three view flags before the result
            // view model is assigned.
            this.CompletionState = true;
            this.ResultViewModel = resultViewModel;
        }

        private void TryAgain()
        {
            StartMigration();
        }

        private void CloseWindow()
        {
            // This view model does not close anything itself; it only sends the message.
            this.MessengerInstance.Send(new CloseMigrationWindowMessage());
        }

        /// <summary>
        /// The three handlers registered here are the only way the flow moves past the home and
        /// analysis views.
        /// </summary>
        private void RegisterForMessages()
        {
            this.MessengerInstance.TryRegisterOnUIThread<MigrationMethodMessage>(this, HandleMigrationMethodMessage);
            this.MessengerInstance.TryRegisterOnUIThread<PreMigrationAnalysisDoneMessage>(this, HandlePreMigrationAnalysisDoneMessage);
            this.MessengerInstance.TryRegisterOnUIThread<MigrationCompletedMessage>(this, HandleMigrationCompletedMessage);
        }

        private void ShowPreMigrationAnalysisView(MigrationMethod migrationMethod, bool freshAnalysis)
        {
            // The new source is created before the child view model starts, so MigrationInProgress
            // becomes true and CancelMigration returns this run's task.
            migrationTaskSource = new TaskCompletionSource<bool>();
            if (freshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisStarted(migrationMethod);
            }
            // The view flag is set before Init. Init gets the shared token, and freshAnalysis is
            // false only when resuming from PreMigrationAnalysisDone.
            this.PreMigrationAnalysisViewModel = new PreMigrationAnalysisViewModel(migrationMethod, AppService, this.MessengerInstance, DispatcherService, IdentityService, preMigrationAnalyzer, logger);
            PreMigrationAnalysisView = true;
            this.PreMigrationAnalysisViewModel.Init(cancellationTokenSource.Token, freshAnalysis);
        }

        private void HandleMigrationMethodMessage(MigrationMethodMessage migrationMethodMessage)
        {
            // The method and state are persisted before the analysis starts, so a later
            // StartMigration resumes at MigrationMethodChosen and reruns a fresh analysis.
            syncMigrationSettings.SetMigrationMethod(migrationMethodMessage.MigrationMethod);
            syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.MigrationMethodChosen);
            ShowPreMigrationAnalysisView(migrationMethodMessage.MigrationMethod, true);
        }

        private void HandlePreMigrationAnalysisDoneMessage(PreMigrationAnalysisDoneMessage message)
        {
            var preMigrationInfo = message.PreMigrationInfo;

            // A successful analysis is downgraded to Canceled when the token was cancelled in the
            // meantime. The second check then takes the error path, completing the run and showing
            // an error result.
            if (preMigrationInfo.PreMigrationAnalysisResult == PreMigrationAnalysisResult.NoError)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    logger.Info(LogTag + " Pre migration succeeded but token is canceled, so cancelling the migration.");
                    preMigrationInfo.PreMigrationAnalysisResult = PreMigrationAnalysisResult.Canceled;
                }else
                {
                    HandlePreMigrationAnalysisSuccess(preMigrationInfo);
                }
            }

            if (preMigrationInfo.PreMigrationAnalysisResult != PreMigrationAnalysisResult.NoError)
            {
                // On success, the run stays open here; it is completed later by the restart branch
                // or by HandleMigrationCompletedMessage.
                migrationTaskSource.SetResult(true);
                HandlePreMigrationAnalysisError(preMigrationInfo);
            }
        }

        /// <summary>
        /// Analytics are sent only for fresh analyses. Canceled and any result not listed fall to
        /// the default branch. Example: a cancelled analysis shows the GenericError message with
        /// its own icon and a Try Again button.
        /// </summary>
        private void HandlePreMigrationAnalysisError(PreMigrationInfo preMigrationInfo)
        {
            var analysisResult = preMigrationInfo.PreMigrationAnalysisResult;
            if (preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisFailed(preMigrationInfo.MigrationMethod, analysisResult);
            }
            switch (analysisResult)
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
        /// Only a fresh analysis sends the success event and persists PreMigrationAnalysisDone. A
        /// resumed analysis leaves the stored state as it was.
        /// </summary>
        private void HandlePreMigrationAnalysisSuccess(PreMigrationInfo preMigrationInfo)
        {
            logger.Info(LogTag + " PreMigration analysis successful.");

            if(preMigrationInfo.FreshAnalysis)
            {
                syncMigrationAnalyticsService.SendMigrationAnalysisSucceeded(preMigrationInfo.MigrationMethod);
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.PreMigrationAnalysisDone);
            }

            // Already in migration mode: the migration starts in the progress view and the run
            // stays open. Otherwise the run is completed first, so anyone awaiting its task is
            // released, and then the service is asked to restart the app. A later StartMigration
            // reading PreMigrationAnalysisDone repeats the analysis as not fresh.
            if (syncMigrationService.IsAppRunningInMigrationMode())
            {
                syncMigrationAnalyticsService.SendMigrationStarted(preMigrationInfo.MigrationMethod);
                ShowMigrationView(preMigrationInfo);
            }
            else
            {
                logger.Info(LogTag + " Restarting app in migration mode.");
                this.migrationTaskSource.SetResult(true);
                syncMigrationService.RestartAppInMigrationMode();
            }
        }

        /// <summary>
        /// The shortfall in bytes is turned into readable text by FileSizeHelper. Retry is offered
        /// through the overload's default parameter.
        /// </summary>
        private void ShowLowDiskSpaceError(long moreBytesNeeded)
        {
            var value = FileSizeHelper.GetFileSizeStringFromBytes(moreBytesNeeded);
            string message = string.Format(AppResources.SyncMigration_Error_LowDiskSpace, value);
            ShowResultView(MigrationResult.LowDiskspaceError, ErrorIconName, message);
        }

        private void HandleMigrationCompletedMessage(MigrationCompletedMessage migrationCompletedMessage)
        {
            // SyncUninstallError counts as success: items were migrated, so the state becomes
            // ItemMigrationDone and a later StartMigration shows the home view.
            bool migrationSucceeded = migrationCompletedMessage.MigrationResult == MigrationResult.Success || migrationCompletedMessage.MigrationResult == MigrationResult.SyncUninstallError;
            bool exitOnSuccess = syncMigrationSettings.GetExitOnSuccess();
            if (migrationSucceeded)
            {
                syncMigrationSettings.SetSyncMigrationState(SyncMigrationState.ItemMigrationDone);
                syncMigrationAnalyticsService.SendMigrationSucceeded(migrationCompletedMessage.PreMigrationInfo.MigrationMethod);
            }
            else
            {
                syncMigrationAnalyticsService.SendMigrationFailed(migrationCompletedMessage.PreMigrationInfo.MigrationMethod, migrationCompletedMessage.MigrationResult);
            }

            // The result is shown and the run completed before the window may close.
            ShowResultView(migrationCompletedMessage.MigrationResult);
            migrationTaskSource.SetResult(true);

            if (migrationSucceeded && exitOnSuccess)
            {
                // The exit-on-success flag is cleared before closing, so it applies to one
                // successful migration only.
                syncMigrationSettings.ClearExitOnSuccess();
                CloseWindow();
            }
        }

        private void ShowMigrationView(PreMigrationInfo preMigrationInfo)
        {
            // A new progress view model is made for each migration and gets the shared token.
            // ProgressView is set before Init starts it.
            this.MigrationProgressViewModel = new MigrationProgressViewModel(preMigrationInfo, AppService, this.MessengerInstance, DispatcherService, IdentityService, syncItemsMigrator, syncUninstaller, logger);
            ProgressView = true;
            this.MigrationProgressViewModel.Init(cancellationTokenSource.Token);
        }

        private static string LogTag = "[SyncMigrationViewModel]";
    }
}

/*
 * Presents an upload conflict and offers three resolutions: save a copy, discard the local change,
 * or overwrite the remote file. Save-a-copy and discard stay disabled until LoadAsync has fetched
 * the conflicted file, and also while the file is open locally. The open state is tracked through
 * the running-files open and close events, which the constructor subscribes to and Reset removes.
 * LoadAsync runs unawaited from the constructor, waits at most one minute for the item, then sets
 * the conflict type and whether overwrite applies. Each command reports analytics, calls the
 * resolution service, logs failures and signals resolution.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Util.Extensions;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class UploadConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        private static readonly string LogTag = $"[UploadConflictResolutionViewModel]";
        /// <summary>
        /// Upper bound that LoadAsync passes to WaitUntil while waiting for the conflicted file's
        /// item.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);
        private readonly IRunningFiles runningFiles;
        private readonly IConflictDetectionService conflictDetectionService;
        private UploadFile ConflictedUpload => ConflictedAction as UploadFile;
        /// <summary>
        /// Starts true, so overwrite is offered before loading completes; LoadAsync sets it false
        /// for every conflict type other than Content.
        /// </summary>
        private bool canOverwrite = true;
        private bool isFileOpen;
        private FileConflictType conflictType;

        public UploadConflictResolutionViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IConflictResolutionService conflictResolutionService,
            IConflictDetectionService conflictDetectionService,
            UploadFile conflictedUpload,
            IRunningFiles runningFiles, 
            ILogger logger,
            IIdentityService identityService) : 
            base(appService, messenger, dispatcherService, conflictedUpload, conflictResolutionService, logger, identityService)
        {
            this.runningFiles = runningFiles;
            this.conflictDetectionService = conflictDetectionService;
            // Both commands share one predicate, so each pair of RaiseCanExecuteChanged calls
            // below re-evaluates them together.
            SaveACopyCommand = new AsyncRelayCommand(ExecuteSaveACopyCommand, CanExecuteSaveACopyOrDiscardCommand);
            DiscardCommand = new AsyncRelayCommand(ExecuteDiscardCommand, CanExecuteSaveACopyOrDiscardCommand);
            // The open state is read once here, before subscribing; later changes arrive only
            // through the events.
            IsFileOpen = IsFileOpenLocally();
            runningFiles.FileOpen += OnFilesOpenOrClosed;
            runningFiles.FileClosed += OnFilesOpenOrClosed;
            // Not awaited, so the constructor returns before the conflict type is known and before
            // IsLoaded is set. The two guarded commands start disabled and are re-queried when
            // loading finishes.
            LoadAsync().Forget();
        }

        #region Rename

        /// <summary>
        /// The item is renamed.
        /// </summary>
        public AsyncRelayCommand SaveACopyCommand { get; }

        public AsyncRelayCommand DiscardCommand { get; }

        #endregion Rename

        #region Overwrite

        private AsyncRelayCommand overwriteCommand;

        /// <summary>
        /// The command executed that overwrites the remote file
        /// with the local file.
        /// </summary>
        [AutoCommand]
        public AsyncRelayCommand OverwriteCommand
        {
            get
            {
                // Unlike the other two commands, this one has no CanExecute predicate, so it is
                // available before loading finishes and while the file is open.
                return overwriteCommand ?? (overwriteCommand = new AsyncRelayCommand(ExecuteOverwriteCommand));
            }
        }

        /// <summary>
        /// True if the option to overwrite is avaialble on the view.
        /// This is fetched after the ConflictedFile received that has the Conflict Type.
        /// </summary>
        public bool CanOverwrite
        {
            get
            {
                return canOverwrite;
            }
            private set
            {
                if (canOverwrite != value)
                {
                    canOverwrite = value;
                    OnPropertyChanged(nameof(CanOverwrite));
                }
            }
        }

        /// <summary>
        /// True if the file is open locally for editing.
        /// </summary>
        public bool IsFileOpen
        {
            get
            {
                return isFileOpen;
            }
            private set
            {
                if (isFileOpen != value)
                {
                    isFileOpen = value;
                    OnPropertyChanged(nameof(IsFileOpen));
                }
            }
        }

        /// <summary>
        /// Set only by LoadAsync, and compared with Equals so the notification fires only on a real
        /// change.
        /// </summary>
        public FileConflictType ConflictType
        {
            get
            {
                return conflictType;
            }
            private set
            {
                if (!conflictType.Equals(value))
                {
                    conflictType = value;
                    OnPropertyChanged(nameof(ConflictType));
                }
            }
        }

        #endregion

        /// <summary>
        /// Unsubscribes first, because the running-files source holds a reference to this view
        /// model through its handlers and would keep calling it after the reset.
        /// </summary>
        public override void Reset()
        {
            UnsubscribeEvents();
            base.Reset();
        }

        private void UnsubscribeEvents()
        {
            runningFiles.FileOpen -= OnFilesOpenOrClosed;
            runningFiles.FileClosed -= OnFilesOpenOrClosed;
        }

        private async Task LoadAsync()
        {
            // When no conflicted file is found for the upload's Id, nothing is loaded and IsLoaded
            // is not set here, so save-a-copy and discard remain disabled.
            if (conflictDetectionService.TryGetCurrentConflictedFile(ConflictedUpload.Id, out var conflictedFile))
            {
                try
                {
                    // WaitUntil produces a task that itself yields a task. The first await waits
                    // up to Timeout, and the second awaits the resulting task so that its
                    // exception or cancellation reaches the catch blocks below.
                    await await conflictedFile.ItemTask.WaitUntil(Timeout);
                    ConflictType = conflictedFile.ConflictType;
                    // Only a Content conflict allows overwrite; any other FileConflictType leaves
                    // CanOverwrite false and turns that option off.
                    CanOverwrite = ConflictType == FileConflictType.Content;
                    IsLoaded = true;

                    // raising can execute changed events on the dispatcher
                    // because even though we're awaiting a task, continuing
                    // on after that task is not guaranteed to resume on the UI thread / synchronization context
                    DispatcherService.CheckBeginInvokeOnUI(() =>
                    {
                        SaveACopyCommand.RaiseCanExecuteChanged();
                        DiscardCommand.RaiseCanExecuteChanged();
                    });
                }
                catch (OperationCanceledException canceled)
                {
                    // A cancellation is logged as a warning rather than an error. In either
                    // failure case, ConflictType, CanOverwrite and IsLoaded stay as they were.
                    logger.Warn(canceled, $"{LogTag} The task to get the latest item for {ConflictedUpload.Path} was cancelled");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LogTag} Failed to get the latest item for {ConflictedUpload.Path}");
                }
            }
        }

        /// <summary>
        /// The path argument is ignored, so any open or close re-checks this upload's Id. The work
        /// goes through the dispatcher so the property and CanExecute notifications are raised on
        /// the UI thread.
        /// </summary>
        private void OnFilesOpenOrClosed(object sender, MountPointPath path)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsFileOpen = IsFileOpenLocally();
                SaveACopyCommand.RaiseCanExecuteChanged();
                DiscardCommand.RaiseCanExecuteChanged();
            });
        }

        private bool CanExecuteSaveACopyOrDiscardCommand()
        {
            // Enabled only when loading succeeded and the file is closed: loaded and closed gives
            // true, while loaded but open gives false.
            return IsLoaded && !IsFileOpen;
        }

        #region SaveACopy

        private async Task ExecuteSaveACopyCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetSaveACopyConflictResolutionAction(nameof(UploadFile)));

            try
            {
                await conflictResolutionService.SaveACopy(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute save copy command.");
            }

            // Runs even if SaveACopy threw, so the resolution flow ends either way.
            OnConflictResolved();
        }

        #endregion SaveACopy

        #region Discard

        private async Task ExecuteDiscardCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetDiscardConflictResolutionAction(nameof(UploadFile)));

            try
            {
                await conflictResolutionService.Discard(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute discard command.");
            }

            OnConflictResolved();
        }

        #endregion Discard

        #region Overwrite

        /// <summary>
        /// If the file is open, the content of the open file is pushed remotely to MeldaRix.
        /// Clicking on the file again will bring up the option to overwrite or to keep local changes again.
        /// If the file is not open, the file is posted to MeldaRix and no conflict is shown again for that file.
        /// </summary>
        private async Task ExecuteOverwriteCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOverwriteConflictResolutionAction(nameof(UploadFile)));

            try
            {
                await conflictResolutionService.Overwrite(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute overwrite command.");
            }

            OnConflictResolved();
        }

        #endregion

        private bool IsFileOpenLocally()
        {
            // Looks the file up by the upload's Id rather than by its path.
            return runningFiles.IsFileOpenLocally(ConflictedUpload.Id);
        }
    }
}

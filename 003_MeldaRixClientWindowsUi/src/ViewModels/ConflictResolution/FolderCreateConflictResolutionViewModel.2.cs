/*
 * Presents a folder-creation conflict and lets the user resolve it by renaming or discarding. Both
 * commands follow the same path: send an analytics event naming CreateFolder, pass the conflicted
 * action to the conflict resolution service, and log any exception. They then call
 * OnConflictResolved whether or not the service call succeeded. The rename result is kept in
 * NameAfterResolution so the view can show it.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class FolderCreateConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        private static readonly string LogTag = $"[FolderCreateConflictResolutionViewModel]";
        private FileName nameAfterResolution;
        /// <summary>
        /// Casts the base ConflictedAction back to CreateFolder, which is the type the constructor
        /// hands to the base.
        /// </summary>
        private CreateFolder ConflictedFolderCreate => ConflictedAction as CreateFolder;

        public FolderCreateConflictResolutionViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IConflictResolutionService conflictResolutionService,
            CreateFolder conflictedFolderCreate,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, conflictedFolderCreate, conflictResolutionService, logger, identityService)
        {

        }

        /// <summary>
        /// The name of the item after being renamed by conflict resolution.
        /// </summary>
        public FileName NameAfterResolution
        {
            get
            {
                return nameAfterResolution;
            }
            private set
            {
                // Raises a change notification only when the name actually changes, so assigning
                // the same name twice does not refresh the view.
                if (nameAfterResolution != value)
                {
                    nameAfterResolution = value;
                    OnPropertyChanged(nameof(NameAfterResolution));
                }
            }
        }

        #region Rename

        private AsyncRelayCommand renameCommand;

        /// <summary>
        /// The command executed that renames the folder either
        /// locally or remotely depending if overwrite was chosen.
        /// </summary>
        [AutoCommand]
        public AsyncRelayCommand RenameCommand
        {
            get
            {
                // Created on first access and reused after that, so bindings always see one
                // command instance.
                return renameCommand ?? (renameCommand = new AsyncRelayCommand(ExecuteRenameCommand));
            }
        }

        private async Task ExecuteRenameCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetRenameConflictResolutionAction(nameof(CreateFolder)));

            try
            {
                // If Rename throws, this assignment is skipped and NameAfterResolution keeps its
                // previous value.
                NameAfterResolution = await conflictResolutionService.Rename(ConflictedFolderCreate);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute rename command.");
            }

            // Runs after the catch as well, so a failed rename still ends the resolution flow, and
            // the failure shows up only in the log.
            OnConflictResolved();
        }

        #endregion Rename

        #region Discard

        private AsyncRelayCommand discardCommand;

        /// <summary>
        /// The command executed cancels any operations and assumes
        /// the remote version of the folder.
        /// </summary>
        [AutoCommand]
        public AsyncRelayCommand DiscardCommand
        {
            get
            {
                return discardCommand ?? (discardCommand = new AsyncRelayCommand(ExecuteDiscardCommand));
            }
        }

        private async Task ExecuteDiscardCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetDiscardConflictResolutionAction(nameof(CreateFolder)));
            
            try
            {
                // Discard returns no name, so NameAfterResolution is left untouched here.
                await conflictResolutionService.Discard(ConflictedFolderCreate);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute discard command.");
            }

            // As with rename, resolution is signalled even when Discard failed.
            OnConflictResolved();
        }

        #endregion Discard
    }
}

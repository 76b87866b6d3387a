using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    /// <summary>
    /// View model for a conflict raised by a rename; offers rename or discard, with the outcome
    /// name exposed for display.
    /// </summary>
    public class RenameConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        private static readonly string LogTag = $"[RenameConflictResolutionViewModel]";
        private FileName nameAfterResolution;
        /// <summary>
        /// Null if the base holds an action of another type, which IsFolder would then dereference.
        /// </summary>
        private RenameItem ConflictedRename => ConflictedAction as RenameItem;

        /// <summary>
        /// The ConflictedRename contains:
        /// - <see cref="RenameItem.OriginalName"/> that is the name of the item BEFORE it was renamed
        /// - <see cref="RenameItem.PathName"/> that is the destination name pushed from the windows explorer
        /// </summary>
        public RenameConflictResolutionViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IConflictResolutionService conflictResolutionService,
            RenameItem conflictedRename,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, conflictedRename, conflictResolutionService, logger, identityService)
        {

        }

        /// <summary>
        /// The name of the item after being renamed by conflict resolution.
        /// If overwrite is chosen, this is the same as the source name.
        /// If a file or folder already exists with that same name, a BracketedCounter will be applied
        /// resulting in this name different from the source name.
        /// </summary>
        public FileName NameAfterResolution
        {
            get
            {
                return nameAfterResolution;
            }
            private set
            {
                if (nameAfterResolution != value)
                {
                    nameAfterResolution = value;
                    OnPropertyChanged(nameof(NameAfterResolution));
                }
            }
        }

        /// <summary>
        /// Lets the view pick folder or file wording from the conflicted item's type.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return ConflictedRename.GetItemType() == ItemType.Folder;
            }
        }

        #region Rename

        private AsyncRelayCommand renameCommand;

        /// <summary>
        /// The command executed that renames the file either
        /// locally or remotely depending if overwrite was chosen.
        /// </summary>
        [AutoCommand]
        public AsyncRelayCommand RenameCommand
        {
            get
            {
                return renameCommand ?? (renameCommand = new AsyncRelayCommand(ExecuteRenameCommand));
            }
        }

        private async Task ExecuteRenameCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetRenameConflictResolutionAction(nameof(RenameItem)));

            try
            {
                // The service returns the name actually applied, which may differ from the
                // requested name, so the view shows this value rather than the request.
                NameAfterResolution = await conflictResolutionService.Rename(ConflictedRename);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute rename command.");
            }

            // Always runs, even when rename threw, so the user is never left on an unresolved
            // dialog.
            OnConflictResolved();
        }

        #endregion Rename

        #region Discard

        private AsyncRelayCommand discardCommand;

        /// <summary>
        /// The command executed cancels any operations and assumes
        /// the remote version of the file.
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
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetDiscardConflictResolutionAction(nameof(RenameItem)));

            try
            {
                // Failures are logged only; the caller is not told the discard did not happen.
                await conflictResolutionService.Discard(ConflictedRename);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Failed to execute discard command.");
            }

            OnConflictResolved();
        }

        #endregion Discard
    }
}

/*
 * Gives up a check-out through the same shared view model that the check-out action uses. Execute
 * checks CanDiscardCheckOutAsync, loads the file, subscribes to DiscardCheckOutComplete and runs
 * the discard command. On success the file's check-out info is cleared and copied into the drive's
 * record, Explorer redraws the folder, and DiscardCheckOutCompleteMessage is sent. On failure the
 * error is logged and, unless ignorable, reported; the folder is redrawn and the user always sees
 * an error window, since this action has no silent mode.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Gives up the current user's check-out of a file, leaving the server's version as it was.
    /// </summary>
    public class DiscardCheckOutAction : CheckInCheckoutActionBase
    {
        private readonly FileSystemFile fileToDiscard;

        public DiscardCheckOutAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            FileSystemFile fileToDiscard,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IRefreshService refreshService,
            ILogger logger)
            : base(permissionService,
                reportingService,
                localItemService,
                lastKnownRemoteItemService,
                modelConverter,
                checkInCheckOutViewModel,
                fileSystemNotifier,
                refreshService,
                messenger,
                null,
                logger)
        {
            this.fileToDiscard = fileToDiscard;
        }

        protected override Task<bool> CanExecute()
        {
            // Unlike the check-out permission check, this one receives only the file and no parent
            // folder.
            return permissionService.CanDiscardCheckOutAsync(fileToDiscard);
        }

        public override async Task Execute()
        {
            try
            {
                if (!await CanExecute())
                {
                    Logger.Info($"{LogTag} {fileToDiscard.FileName} discard checkout disabled due to unavailable permissions");
                    return;
                }

                await checkInCheckOutViewModel.LoadAsync(fileToDiscard);
                // Subscribed before the command runs, so the discard's completion reaches
                // OnDiscardCheckOutComplete.
                checkInCheckOutViewModel.DiscardCheckOutComplete += OnDiscardCheckOutComplete;
                checkInCheckOutViewModel.DiscardCheckOutCommand?.Execute();
            }
            catch (System.Exception exception)
            {
                HandleDiscardFailure(exception);
            }
        }

        private void OnDiscardCheckOutComplete(object sender, ActionResult<File> result)
        {
            // The handler removes itself at once, so a later operation on the shared view model
            // does not land here.
            checkInCheckOutViewModel.DiscardCheckOutComplete -= OnDiscardCheckOutComplete;

            if (result.Success)
            {
                // The file's check-out info is cleared first. UpdateLocalAndLastKnownState then
                // copies the file's LockedBy and FileLockInfo into the drive's stored record when
                // that record is a different object.
                fileToDiscard.ClearCheckOutInfo();
                UpdateLocalAndLastKnownState(fileToDiscard);
                Logger.Info($"{LogTag} {fileToDiscard.FileName} discard checkout successful");
                Messenger.Send(new DiscardCheckOutCompleteMessage(fileToDiscard));
            }
            else
            {
                HandleDiscardFailure(result.Exception);
            }
        }

        private void HandleDiscardFailure(System.Exception exception)
        {
            string userDisplayedMessage = GetActionExecuteExceptionMessage(exception);
            Logger.Error(exception, "Discard Check-Out failed with " + userDisplayedMessage);

            if (!exception.IsIgnorableException())
            {
                reportingService.HandledException(exception);
            }

            // No record was changed on this path; Explorer is only told to list the folder again.
            RefreshParent(fileToDiscard);
            Messenger.Send(new ShowErrorMessageWindowMessage(userDisplayedMessage));
        }

        private static readonly string LogTag = "[DiscardCheckOutAction]";
    }
}

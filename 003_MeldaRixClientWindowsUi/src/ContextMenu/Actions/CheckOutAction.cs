/*
 * Checks a file out, either when the user asks or automatically. Execute checks the permission,
 * loads the file into the shared CheckInCheckOutViewModel, subscribes to its CheckOutComplete
 * event and runs its command. The event handler first unsubscribes itself. It then copies the lock
 * holder the server returned onto the file, pushes that into the drive's record and Explorer
 * through the base class, and sends CheckOutCompleteMessage. Every failure, whether thrown while
 * starting or reported in the event's result, goes through one handler that logs it, reports it
 * and, unless silent, shows an error window.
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
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Checks a file out through the shared check-in/check-out view model. A silent check-out (the
    /// automatic one when a file opens) only logs a failure; otherwise the user is shown it.
    /// </summary>
    public class CheckOutAction : CheckInCheckoutActionBase
    {
        /// <summary>
        /// The file this action works on; on success its LockedBy and FileLockInfo are overwritten
        /// with the server's answer.
        /// </summary>
        private readonly FileSystemFile fileToCheckOut;
        /// <summary>
        /// Suppresses only the error window; a failure is still logged and, unless ignorable,
        /// reported.
        /// </summary>
        private readonly bool silent;

        public CheckOutAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            FileSystemFile fileToCheckOut,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IRunningFiles runningFiles,
            IRefreshService refreshService,
            ILogger logger,
            bool silent)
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
            this.fileToCheckOut = fileToCheckOut;
            this.silent = silent;
        }

        protected override Task<bool> CanExecute()
        {
            // The parent is passed only when it is a Folder; for any other parent the `as` cast
            // hands the permission check null.
            return permissionService.CanCheckOutAsync(fileToCheckOut, fileToCheckOut.Parent as Folder);
        }

        public override async Task Execute()
        {
            try
            {
                if (!await CanExecute())
                {
                    Logger.Info($"{LogTag} {fileToCheckOut.FileName} checkout disabled due to unavailable permissions");
                    return;
                }

                await checkInCheckOutViewModel.LoadAsync(fileToCheckOut);
                // Subscribed after LoadAsync and before the command runs, so a completion raised
                // by the command reaches OnCheckOutComplete.
                checkInCheckOutViewModel.CheckOutComplete += OnCheckOutComplete;
                checkInCheckOutViewModel.CheckOutCommand?.Execute();
            }
            catch (System.Exception exception)
            {
                HandleCheckOutFailure(exception);
            }
        }

        private void OnCheckOutComplete(object sender, ActionResult<File> result)
        {
            // Unsubscribed first, so a later operation on the shared view model does not call back
            // into this action.
            checkInCheckOutViewModel.CheckOutComplete -= OnCheckOutComplete;

            if (result.Success)
            {
                // The server's answer says who holds the file now.
                fileToCheckOut.LockedBy = result.Result?.LockedBy;
                fileToCheckOut.FileLockInfo = result.Result?.FileLockInfo;
                UpdateLocalAndLastKnownState(fileToCheckOut);
                Logger.Info($"{LogTag} {fileToCheckOut.FileName} checkout successful");
                Messenger.Send(new CheckOutCompleteMessage(fileToCheckOut));
            }
            else
            {
                HandleCheckOutFailure(result.Exception);
            }
        }

        private void HandleCheckOutFailure(System.Exception exception)
        {
            // An ODataException with message text shows that text; any other exception, or an
            // ODataException with a blank message, shows AppResources.FailedToExecuteAction.
            string userDisplayedMessage = GetActionExecuteExceptionMessage(exception);
            Logger.Error(exception, "Check-Out failed with " + userDisplayedMessage);

            // Exceptions that the IsIgnorableException extension accepts are only logged, not sent
            // to reporting.
            if (!exception.IsIgnorableException())
            {
                reportingService.HandledException(exception);
            }

            if (!silent)
            {
                Messenger.Send(new ShowErrorMessageWindowMessage(userDisplayedMessage));
            }
        }

        private static readonly string LogTag = "[CheckOutAction]";
    }
}

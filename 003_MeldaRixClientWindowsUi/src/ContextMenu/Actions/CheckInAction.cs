/*
 * Checks in one file from the context menu. It first re-checks the check-in permission. It then
 * loads the check-in view model with the file, subscribes to that model's CheckInComplete event
 * and starts its check-in command. Success and failure are handled in OnCheckInComplete after the
 * command finishes, not in Execute. The handler detaches itself before acting. On success it
 * clears the checkout data, saves local and last-known state and broadcasts a completion message.
 * Failures from either path are logged, maybe reported and shown to the user, but a NotFound OData
 * error counts as success.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Messages;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class CheckInAction : CheckInCheckoutActionBase
    {
        /// <summary>
        /// The single file this action checks in. It is fixed at construction, so each check-in
        /// needs a new action instance.
        /// </summary>
        private readonly FileSystemFile fileToCheckIn;

        public CheckInAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            FileSystemFile fileToCheckIn,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IRefreshService refreshService,
            IUIDispatcherService dispatcherService,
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
                dispatcherService,
                logger)
        {
            this.fileToCheckIn = fileToCheckIn;
        }


        /// <summary>
        /// The parent is passed through an "as Folder" cast, so a parent of any other type reaches
        /// the permission service as null.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            return await permissionService.CanCheckInAsync(fileToCheckIn, fileToCheckIn.Parent as Folder);
        }

        public override async Task Execute()
        {
            try
            {
                Logger.Debug($"{LogTag} Checking permissions for {fileToCheckIn.FileName} checkin");
                // Execute checks permission itself before doing any work. When the check fails,
                // the method only logs and returns, and the user sees no error window.
                if (!await CanExecute())
                {
                    Logger.Info($"{LogTag} {fileToCheckIn.FileName} checkin disabled due to unavailable permissions");
                    return;
                }

                // The view model must be loaded with this file before the handler is attached and
                // the command runs, because the command acts on whatever the model last loaded.
                await checkInCheckOutViewModel.LoadAsync(fileToCheckIn);

                //we handle check-in async in this file
                checkInCheckOutViewModel.CheckInComplete += OnCheckInComplete;

                // The null-conditional call means that when CheckInCommand is null, no command
                // runs and OnCheckInComplete is not raised by this call.
                checkInCheckOutViewModel.CheckInCommand?.Execute();
            }
            catch (System.Exception exception)
            {
                // Exceptions from the permission check, the load or the command start take the
                // same failure path as a failed completion result.
                HandleCheckInFailure(exception);
            }
        }

        private void OnCheckInComplete(object sender, ActionResult<MeldaRix.Api.Client.Models.File> result)
        {
            // Detaching first keeps this handler from running again if the same view model raises
            // CheckInComplete later.
            checkInCheckOutViewModel.CheckInComplete -= OnCheckInComplete;

            if (result.Success)
            {
                HandleCheckInSuccess();
            }
            else
            {
                HandleCheckInFailure(result.Exception);
            }
        }

        private void HandleCheckInSuccess()
        {
            // The checkout data is cleared before local and last-known state are updated, so the
            // stored state no longer shows the file as checked out.
            fileToCheckIn.ClearCheckOutInfo();
            UpdateLocalAndLastKnownState(fileToCheckIn);
            Logger.Info($"{LogTag} {fileToCheckIn.FileName} checkin successful");
            Messenger.Send(new CheckInCompleteMessage(fileToCheckIn));
        }

        private void HandleCheckInFailure(System.Exception exception)
        {
            string userDisplayedMessage = GetActionExecuteExceptionMessage(exception);
            Logger.Error(exception, "Check-In failed with " + userDisplayedMessage);

            // Every failure is logged, but only exceptions that are not marked ignorable go to the
            // reporting service.
            if (!exception.IsIgnorableException())
            {
                reportingService.HandledException(exception);
            }

            if (exception is ODataException oDataException)
            {
                if (oDataException.ExceptionReason == Api.Client.Models.ExceptionReason.NotFound)
                {
                    // no longer on server, nothing to check-in - successful regardless
                    HandleCheckInSuccess();
                    // Returning here skips the error window, so a file already gone from the
                    // server ends exactly like a normal check-in.
                    return;
                }
                // Other OData failures refresh the file's parent before the error window is shown.
                // Exceptions that are not OData errors skip the refresh.
                RefreshParent(fileToCheckIn);
            }

            Messenger.Send(new ShowErrorMessageWindowMessage(userDisplayedMessage));
        }

        /// <summary>
        /// A prefix put on this action's log lines so they can be filtered.
        /// </summary>
        private static readonly string LogTag = "[CheckInAction]";
    }
}

/*
 * Uploads files the user picks from disk into a drive folder. Execute checks CanUpload on the
 * destination and, if allowed, opens a file picker through the UI dispatcher. It stores the picked
 * paths in a field and awaits the base class's TransferItems. GetItemsToTransfer and Transfer read
 * that field and GetDestinationFolder reads the destination, so they see the picked list only once
 * the picker has returned. Transfer announces how many files were queued and then enqueues each
 * one as an external upload to the destination's URL.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Uploads local files the user picks into a folder of the drive. Files picked from a cloud
    /// drive are copied on the server instead (TransferAction).
    /// </summary>
    public class UploadAction : TransferAction
    {
        private readonly ITransferQueue transferQueue;
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IUIDispatcherService dispatcherService;
        /// <summary>
        /// The target folder: its local path is the destination reported to the base class, and its
        /// url is where each upload is queued.
        /// </summary>
        private readonly FileSystemFolder destination;

        /// <summary>
        /// Set on the UI thread once files are picked; empty if the picker is cancelled.
        /// </summary>
        private IEnumerable<string> filesToUpload = Enumerable.Empty<string>();

        public UploadAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            ITransferQueue transferQueue,
            IMeldaRixDriveService meldaRixDriveService,
            IInternalActionService internalActionService,
            IFilesSelectHelper filesSelectHelper,
            IUIDispatcherService dispatcherService,
            IActionService actionService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IMessenger messenger,
            FileSystemFolder destination)
            : base(permissionService,
                reportingService,
                messenger,
                internalActionService,
                actionService,
                mountPointService,
                itemService,
                logger)
        {
            this.transferQueue = transferQueue;
            this.filesSelectHelper = filesSelectHelper;
            this.dispatcherService = dispatcherService;
            this.destination = destination;
        }

        protected override Task<bool> CanExecute()
        {
            return permissionService.CanUpload(destination);
        }

        public override async Task Execute()
        {
            // A refused permission ends the action with no message and no log line.
            if (!await CanExecute())
            {
                return;
            }

            // The file picker is shown on the UI thread.
            dispatcherService.CheckBeginInvokeOnUI(async () =>
            {
                // A cancelled picker returns false and leaves filesToUpload empty, so nothing is
                // queued.
                if (!filesSelectHelper.TryGetFilesSelection(AppResources.ExecuteUploadCommand_All_files, out var selectedFiles))
                {
                    return;
                }

                // Copied into a list so that every later enumeration, in Count and in the foreach
                // of Transfer, sees the same paths.
                filesToUpload = selectedFiles.ToList();
                await TransferItems();
            });
        }

        protected override Task<IEnumerable<string>> GetItemsToTransfer()
        {
            return Task.FromResult(filesToUpload);
        }

        protected override Task<string> GetDestinationFolder()
        {
            return Task.FromResult(destination.LocalPath.ToString());
        }

        protected override Task Transfer()
        {
            // The count goes out before any queueing: for example, three picked files send a
            // message with 3 and then make three EnqueueExternalUpload calls.
            messenger.Send(new ItemsAddedToQueueMessage(TransferType.ExternalUpload, filesToUpload.Count()));
            foreach (var file in filesToUpload)
            {
                // Each picked disk path is wrapped as a MountPointPath and queued for the
                // destination's URL, not its local path.
                transferQueue.EnqueueExternalUpload(new MountPointPath(file), destination.url);
            }

            return Task.CompletedTask;
        }
    }
}

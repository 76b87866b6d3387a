/*
 * Builds the upload and download context-menu actions. Both share the transfer queue and the
 * drive, mount-point, item, internal-action and action services captured by the constructor, and
 * each call returns a new action bound to the given destination or source items. Upload needs a
 * multi-file selection helper, while download instead needs a folder picker, the file-system
 * abstraction and path-length utilities. The constructor stores all fifteen dependencies whichever
 * action uses them.
 */
using MeldaRix.Api.Client.Models;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using System.Collections.Immutable;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class TransferActionFactory : ITransferActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IMeldaRixDriveService meldaRixDriveService;
        /// <summary>
        /// The folder picker is used only by download; upload relies on the files picker instead.
        /// </summary>
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly IReportingService reportingService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IInternalActionService internalActionService;
        private readonly ITransferQueue transferQueue;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        /// <summary>
        /// IFileSystem from System.IO.Abstractions lets the download action's disk access be
        /// swapped for a test double.
        /// </summary>
        private readonly IFileSystem fileSystem;
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IActionService actionService;
        /// <summary>
        /// Only the download action receives the path-length utilities.
        /// </summary>
        private readonly IPathLengthUtils pathLengthUtils;

        /// <summary>
        /// Parameter order differs from field order, but every value is assigned by name, so
        /// reordering parameters here does not change which field gets which service.
        /// </summary>
        public TransferActionFactory(
            IPermissionService permissionService,
            IMeldaRixDriveService meldaRixDriveService,
            IFolderSelectHelper folderSelectHelper,
            IReportingService reportingService,
            IInternalActionService internalActionService,
            ITransferQueue transferQueue,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IFileSystem fileSystem,
            IActionService actionService,
            IFilesSelectHelper filesSelectHelper,
            IPathLengthUtils pathLengthUtils)
        {
            this.permissionService = permissionService;
            this.meldaRixDriveService = meldaRixDriveService;
            this.folderSelectHelper = folderSelectHelper;
            this.reportingService = reportingService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.internalActionService = internalActionService;
            this.transferQueue = transferQueue;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.itemService = itemService;
            this.actionService = actionService;
            this.filesSelectHelper = filesSelectHelper;
            this.pathLengthUtils = pathLengthUtils;
        }

        /// <summary>
        /// Upload names its target through a FileSystemFolder and gets no folder picker, file
        /// system or path-length utilities.
        /// </summary>
        public IContextMenuAction GetUpload(FileSystemFolder destination)
        {
            return new UploadAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                transferQueue: this.transferQueue,
                meldaRixDriveService: this.meldaRixDriveService,
                internalActionService: this.internalActionService,
                filesSelectHelper: this.filesSelectHelper,
                dispatcherService: this.dispatcherService,
                actionService: this.actionService,
                mountPointService: this.mountPointService,
                itemService: this.itemService,
                logger: this.logger,
                messenger: this.messenger,
                destination: destination);
        }

        /// <summary>
        /// Download takes an API-model Folder as parent plus the selected items; named arguments
        /// keep this long list independent of the action constructor's parameter order.
        /// </summary>
        public IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload)
        {
            return new DownloadAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                meldaRixDriveService: this.meldaRixDriveService,
                itemService: this.itemService,
                folderSelectHelper: this.folderSelectHelper,
                messenger: this.messenger,
                fileSystem: this.fileSystem,
                transferQueue: this.transferQueue,
                dispatcherService: this.dispatcherService,
                internalActionService: this.internalActionService,
                actionService: this.actionService,
                mountPointService: this.mountPointService,
                logger: this.logger,
                pathLengthUtils: this.pathLengthUtils,
                itemsToDownload: itemsToDownload,
                parent: parent);
        }
    }
}

/*
 * Builds upload and download actions. Each one gets a new instance with a large set of shared
 * services. Upload targets a file-system folder and uses the files-select helper. Download takes
 * an API parent folder plus the selected items. It also gets the folder-select helper, the file
 * system and the path-length utilities, which upload does not receive. Arguments are positional
 * and the two constructors take them in different orders. Any change to a constructor signature
 * must be matched here argument by argument.
 */
using System.Collections.Immutable;
using System.IO.Abstractions;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Visitors;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class TransferActionFactory : ITransferActionFactory
    {
        private readonly IPermissionService permissionService;
        /// <summary>
        /// The drive service, transfer queue and action services are shared by both actions. The
        /// select helpers, fileSystem and pathLengthUtils are each used by only one of them.
        /// </summary>
        private readonly IMeldaRixDriveService meldaRixDriveService;
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly IReportingService reportingService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IInternalActionService internalActionService;
        private readonly ITransferQueue transferQueue;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Only the upload action receives this helper. The folder-select helper is passed only to
        /// download.
        /// </summary>
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IActionService actionService;
        private readonly IPathLengthUtils pathLengthUtils;

        public TransferActionFactory(IPermissionService permissionService, IMeldaRixDriveService meldaRixDriveService, IFolderSelectHelper folderSelectHelper, IReportingService reportingService, IInternalActionService internalActionService, ITransferQueue transferQueue, IMessenger messenger, IUIDispatcherService dispatcherService, IMountPointService mountPointService, IItemService itemService, ILogger logger, IFileSystem fileSystem, IActionService actionService, IFilesSelectHelper filesSelectHelper, IPathLengthUtils pathLengthUtils)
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
        /// Builds a new upload action per call. The destination is the last argument.
        /// </summary>
        public IContextMenuAction GetUpload(FileSystemFolder destination)
        {
            UploadAction uploadAction = new(permissionService, reportingService, transferQueue, meldaRixDriveService, internalActionService, filesSelectHelper, dispatcherService, actionService, mountPointService, itemService, logger, messenger, destination);
            return uploadAction;
        } 

        public IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload)
        {
            // The items to download come before the parent folder here, the reverse of
            // GetDownload's own parameter order. pathLengthUtils is the argument just before them.
            DownloadAction downloadAction = new(permissionService, reportingService, meldaRixDriveService, itemService, folderSelectHelper, messenger, fileSystem, transferQueue, dispatcherService, internalActionService, actionService, mountPointService, logger, pathLengthUtils, itemsToDownload, parent);
            return downloadAction;
        }
    }
}

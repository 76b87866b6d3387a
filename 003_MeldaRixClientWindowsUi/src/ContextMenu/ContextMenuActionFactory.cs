/*
 * Builds the context menu actions for files and folders. Each public method creates a new action
 * object from the item or items it is given, plus a subset of the thirty services injected once
 * through the constructor. The factory keeps no state beyond those service references, so repeated
 * calls give separate action instances that share the same services. Every action receives the
 * permission and reporting services, and the other services go only to the actions that take them.
 * The check-out, check-in and discard actions each also get a fresh view model built from the app,
 * messenger, dispatcher, capability and identity services.
 */
using System.Collections.Immutable;
using System.IO.Abstractions;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Errors;
using MeldaRix.Client.Core.Events;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Common.Exceptions;
using MeldaRix.Client.Windows.Common.Logging;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Events;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using File = MeldaRix.Api.Client.Models.File;
using Folder = MeldaRix.Api.Client.Models.Folder;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class ContextMenuActionFactory : IContextMenuActionFactory
    {
        /// <summary>
        /// Services kept for the life of the factory and handed on to the actions it creates; the
        /// factory never calls them itself. The fields are readonly, so a new dependency must be
        /// added here and also assigned in the constructor.
        /// </summary>
        private readonly IPermissionService permissionService;
        private readonly IMeldaRixDriveService meldaRixDriveService;
        private readonly IAppService appService;
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly ILocalItemService localItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly IReportingService reportingService;
        private readonly IModelConverter modelConverter;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly IInternalActionService internalActionService;
        private readonly ITransferQueue transferQueue;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IPathHelper pathHelper;
        private readonly IFileSystem fileSystem;
        private readonly ICapabilityService capabilityService;
        private readonly IRemoteItemService remoteItemService;
        private readonly ISyncService syncService;
        private readonly IFilesSelectHelper filesSelectHelper;
        private readonly IActionService actionService;
        private readonly IProcessHelper processHelper;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IIdentityService identityService;
        private readonly IRunningFiles runningFiles;
        private readonly IRefreshService refreshService;
        private readonly IPathLengthUtils pathLengthUtils;

        /// <summary>
        /// The parameter order differs from the field order, so match by name, not by position,
        /// when adding or moving a dependency. Each value is stored exactly as given, and no null
        /// checks happen here.
        /// </summary>
        public ContextMenuActionFactory(
            IPermissionService permissionService,
            IMeldaRixDriveService meldaRixDriveService,
            IAppService appService,
            IFolderSelectHelper folderSelectHelper,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IReportingService reportingService,
            IModelConverter modelConverter,
            IFileSystemNotifier fileSystemNotifier,
            IInternalActionService internalActionService,
            ITransferQueue transferQueue,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IPathHelper pathHelper,
            IFileSystem fileSystem,
            IRemoteItemService remoteItemService,
            ICapabilityService capabilityService,
            ISyncService syncService,
            IActionService actionService,
            IFilesSelectHelper filesSelectHelper,
            IProcessHelper processHelper,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictDetectionService conflictDetectionService,
            IIdentityService identityService,
            IRunningFiles runningFiles,
            IRefreshService refreshService,
            IPathLengthUtils pathLengthUtils
        )
        {
            this.permissionService = permissionService;
            this.meldaRixDriveService = meldaRixDriveService;
            this.appService = appService;
            this.folderSelectHelper = folderSelectHelper;
            this.localItemService = localItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.reportingService = reportingService;
            this.modelConverter = modelConverter;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.fileSystemNotifier = fileSystemNotifier;
            this.internalActionService = internalActionService;
            this.transferQueue = transferQueue;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.logger = logger;
            this.pathHelper = pathHelper;
            this.fileSystem = fileSystem;
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.capabilityService = capabilityService;
            this.syncService = syncService;
            this.actionService = actionService;
            this.filesSelectHelper = filesSelectHelper;
            this.processHelper = processHelper;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            this.identityService = identityService;
            this.runningFiles = runningFiles;
            this.refreshService = refreshService;
            this.pathLengthUtils = pathLengthUtils;
        }

        /// <summary>
        /// Creates an upload action targeting the given local folder. The destination is the last
        /// constructor argument, after the transfer, file-selection, mount-point and messaging
        /// services the action needs.
        /// </summary>
        public IContextMenuAction GetUpload(FileSystemFolder destination)
        {
            return new UploadAction(permissionService, reportingService, transferQueue, 
                meldaRixDriveService, internalActionService, filesSelectHelper, dispatcherService,
                actionService, mountPointService, itemService, logger, messenger, destination);
        }

        /// <summary>
        /// The arguments reach DownloadAction with the items first and the parent last, the reverse
        /// of this method's parameter order, so keep that in mind when changing either signature.
        /// </summary>
        public IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload)
        {
            return new DownloadAction(permissionService, reportingService, meldaRixDriveService,
                itemService, folderSelectHelper, messenger, fileSystem,
                transferQueue, dispatcherService, internalActionService,
                actionService, mountPointService, logger, pathLengthUtils, itemsToDownload, parent);
        }

        /// <summary>
        /// Needs only the file plus the permission and reporting services, far fewer than the
        /// transfer actions.
        /// </summary>
        public IContextMenuAction GetInitiateWorkflow(File file)
        {
            return new InitiateWorkflowAction(permissionService, reportingService, file);
        }

        /// <summary>
        /// Each call builds its own CheckInCheckOutViewModel, so two actions never share view-model
        /// state. The same construction is repeated for check-out and check-in and must be kept in
        /// step if that view model's constructor changes.
        /// </summary>
        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            return new DiscardCheckOutAction(permissionService, reportingService,
                localItemService, lastKnownRemoteItemService, modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToDiscard, fileSystemNotifier, messenger, refreshService, logger);
        }

        /// <summary>
        /// Takes the same arguments as GetSilentCheckOut except the trailing flag, which is omitted
        /// here and passed as true there. Both check-out variants also receive runningFiles, which
        /// the discard and check-in actions do not.
        /// </summary>
        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            return new CheckOutAction(permissionService, reportingService,
                localItemService, lastKnownRemoteItemService, modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckOut, fileSystemNotifier, messenger, runningFiles, refreshService, logger);
        }

        /// <summary>
        /// Only the final true argument distinguishes this from the prompting variant.
        /// </summary>
        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            return new CheckOutAction(permissionService, reportingService,
                localItemService, lastKnownRemoteItemService, modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckOut, fileSystemNotifier, messenger, runningFiles, refreshService, logger, true);
        }

        /// <summary>
        /// Matches the discard action's argument list exactly, differing only in the class created.
        /// </summary>
        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            return new CheckInAction(permissionService, reportingService,
                localItemService, lastKnownRemoteItemService, modelConverter,
                new CheckInCheckOutViewModel(appService, messenger, dispatcherService, capabilityService, identityService),
                fileToCheckIn, fileSystemNotifier, messenger, refreshService, logger);
        }

        /// <summary>
        /// The only action here given the path helper, the remote item service and the process
        /// helper, along with mount-point and item services to locate the item.
        /// </summary>
        public IContextMenuAction GetOpenOriginalLocationAction(Item item)
        {
            return new OpenOriginalLocationAction(permissionService, reportingService, logger, 
                mountPointService, itemService, pathHelper, remoteItemService, item, processHelper);
        }

        /// <summary>
        /// Goes through the private overload with SyncReason.Sync; the unsync method differs only
        /// in passing SyncReason.Cloud.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return GetSyncAction(items, SyncReason.Sync);
        }

        /// <summary>
        /// Same items and services as the sync action; only the reason changes to SyncReason.Cloud.
        /// </summary>
        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return GetSyncAction(items, SyncReason.Cloud);
        }

        /// <summary>
        /// The single place that builds SyncAction, so sync and unsync always get the same
        /// services, and only the reason distinguishes them.
        /// </summary>
        private IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items, SyncReason newReason)
        {
            return new SyncAction(permissionService, reportingService, syncService, fileSystemNotifier, items, newReason);
        }

        /// <summary>
        /// The three share actions take identical arguments in the same order and differ only in
        /// which class is built.
        /// </summary>
        public IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        public IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByLinkAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        public IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAppAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        /// <summary>
        /// The request actions need fewer services: only this email variant gets the dispatcher,
        /// and none of them gets the app or identity service.
        /// </summary>
        public IContextMenuAction GetRequestByEmailAction(Folder folder)
        {
            return new RequestByEmailAction(permissionService, reportingService, dispatcherService, folder);
        }

        public IContextMenuAction GetRequestByLinkAction(Folder folder)
        {
            return new RequestByLinkAction(permissionService, reportingService, folder);
        }

        public IContextMenuAction GetRequestByEmailAppAction(Folder folder)
        {
            return new RequestByEmailAppAction(permissionService, reportingService, folder);
        }

        /// <summary>
        /// Unlike the other actions, the item comes first and the permission and reporting services
        /// follow the conflict services, so check the positions when changing this constructor.
        /// </summary>
        public IContextMenuAction GetResolveAction(IFileSystemItem item)
        {
            return new ResolveErrorAction(item, conflictResolutionWindowManager, conflictDetectionService, permissionService,
                reportingService, logger);
        }
    }
}

/*
 * Gives the context menu one place to get every action it offers. Most getters just forward to one
 * of five injected sub-factories: transfer, check-in/check-out, sync, share and request. Workflow,
 * open-original-location and resolve actions are built here directly from the services held in
 * fields. Each direct getter builds a new action object on every call, and no field changes after
 * construction. The factory itself never calls the services it holds, so creating an action has no
 * side effects until that action runs.
 */
using System.Collections.Immutable;
using System.IO.Abstractions;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Implements IContextMenuActionFactory as a facade over the specialised factories. Callers
    /// only need this one interface.
    /// </summary>
    public class ContextMenuActionFactory : IContextMenuActionFactory
    {
        // services
        private readonly IShareActionFactory shareActionFactory;
        /// <summary>
        /// The five sub-factory fields receive the forwarded calls. Which action type comes back
        /// depends on the implementation injected for each one.
        /// </summary>
        private readonly ICheckinCheckoutActionFactory checkinCheckoutActionFactory;
        private readonly ITransferActionFactory transferActionFactory;
        private readonly IRequestActionFactory requestActionFactory;
        private readonly ISyncActionFactory syncActionsFactory;
        /// <summary>
        /// The fields from here on are passed straight into the actions built by
        /// GetInitiateWorkflow, GetOpenOriginalLocationAction and GetResolveAction.
        /// </summary>
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IPathHelper pathHelper;
        private readonly IRemoteItemService remoteItemService;
        private readonly IProcessHelper processHelper;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IUIDispatcherService dispatcherService;
        /// <summary>
        /// Dependencies are stored as given and none of them is called here.
        /// </summary>
        public ContextMenuActionFactory(IShareActionFactory shareActionFactory,
            ICheckinCheckoutActionFactory checkinCheckoutActionFactory,
            ITransferActionFactory transferActionFactory,
            IRequestActionFactory requestActionFactory,
            ISyncActionFactory syncActionsFactory,
            IPermissionService permissionService,
            IReportingService reportingService,
            IMountPointService mountPointService,
            IItemService itemService,
            ILogger logger,
            IPathHelper pathHelper,
            IRemoteItemService remoteItemService,
            IProcessHelper processHelper,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictDetectionService conflictDetectionService,
            IUIDispatcherService dispatcherService)
        {
            this.shareActionFactory = shareActionFactory;
            this.checkinCheckoutActionFactory = checkinCheckoutActionFactory;
            this.transferActionFactory = transferActionFactory;
            this.requestActionFactory = requestActionFactory;
            this.syncActionsFactory = syncActionsFactory;
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.logger = logger;
            this.pathHelper = pathHelper;
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.processHelper = processHelper;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            this.dispatcherService = dispatcherService;
        }

        #region Transfer Actions
        /// <summary>
        /// Forwards unchanged. The destination is a file-system folder rather than an API Folder.
        /// </summary>
        public IContextMenuAction GetUpload(FileSystemFolder destination)
        {
            return transferActionFactory.GetUpload(destination);
        }

        /// <summary>
        /// Forwards the parent and the selected items unchanged. The TransferActionFactory in this
        /// document passes them to DownloadAction in the reverse order: items first, then parent.
        /// </summary>
        public IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload)
        {
           return transferActionFactory.GetDownload(parent, itemsToDownload);
        }
        #endregion

        #region WorkflowActions
        /// <summary>
        /// Builds the workflow action here. It needs only the permission, reporting and dispatcher
        /// services plus the target file.
        /// </summary>
        public IContextMenuAction GetInitiateWorkflow(File file)
        {
            return new InitiateWorkflowAction(permissionService, reportingService, dispatcherService, file);
        }
        #endregion WorkflowActions

        #region Check-Out/Check-In Actions
        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            return checkinCheckoutActionFactory.GetDiscardCheckOut(fileToDiscard);
        }

        /// <summary>
        /// Check-out comes in two forms, one with a prompt and one without, and the
        /// check-in/check-out factory decides what each does. This factory only chooses which form
        /// to request.
        /// </summary>
        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            return checkinCheckoutActionFactory.GetCheckOutWithPrompt(fileToCheckOut);
        }

        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            return checkinCheckoutActionFactory.GetSilentCheckOut(fileToCheckOut);
        }

        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            // With the check-in/check-out factory, the returned action is where the flow in
            // CheckInAction starts when that is the type produced.
            return checkinCheckoutActionFactory.GetCheckIn(fileToCheckIn);
        }
        #endregion Check-Out/Check-In Actions

        #region Open Original Location
        public IContextMenuAction GetOpenOriginalLocationAction(Item item)
        {
            // Arguments are positional. The item comes between remoteItemService and
            // processHelper, so they must stay in the order the action's constructor declares.
            return new OpenOriginalLocationAction(permissionService, reportingService, logger, mountPointService, itemService, pathHelper, remoteItemService, item, processHelper);
        }
        #endregion

        #region Sync Actions
        /// <summary>
        /// Sync and unsync take the same item array and differ only in the getter called. In
        /// SyncActionFactory they map to SyncReason.Sync and SyncReason.Cloud.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return syncActionsFactory.GetSyncAction(items);
        }

        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return syncActionsFactory.GetUnsyncAction(items);
        }
        #endregion Sync Actions

        #region Share Actions
        /// <summary>
        /// All four share getters forward the parent folder and the immutable item array unchanged.
        /// </summary>
        public IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return shareActionFactory.GetShareByEmailAction(parentFolder, itemsToShare);
        }
        public IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return shareActionFactory.GetShareByLinkAction(parentFolder, itemsToShare);
        }
        public IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return shareActionFactory.GetUnifiedShareAction(parentFolder, itemsToShare);
        }

        public IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return shareActionFactory.GetShareByEmailAppAction(parentFolder, itemsToShare);
        }

        #endregion Share Actions

        #region Request Actions

        /// <summary>
        /// Request actions target a single folder and are forwarded unchanged.
        /// </summary>
        public IContextMenuAction GetRequestByEmailAction(Folder folder)
        {
            return requestActionFactory.GetRequestByEmailAction(folder);
        }

        public IContextMenuAction GetRequestByLinkAction(Folder folder)
        {
            return requestActionFactory.GetRequestByLinkAction(folder);
        }

        public IContextMenuAction GetRequestByEmailAppAction(Folder folder)
        {
            return requestActionFactory.GetRequestByEmailAppAction(folder);
        }

        #endregion Request Actions

        #region Resolve Actions

        public IContextMenuAction GetResolveAction(Client.Windows.Models.App.IFileSystemItem item)
        {
            // The resolve action gets the conflict window manager and the detection service, so it
            // can find the item's conflict and show the resolution window.
            return new ResolveErrorAction(item, conflictResolutionWindowManager, conflictDetectionService, permissionService, reportingService, logger);
        }
        #endregion
    }
}

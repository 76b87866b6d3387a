/*
 * Acts as the single entry point for creating every context-menu action the UI offers. Transfer,
 * check-in/check-out, sync, share and request actions are forwarded unchanged to five narrower
 * factories injected into the constructor, and those factories decide how the actions are
 * assembled. Workflow, open-original-location and resolve-error actions are constructed here
 * directly, from services this class holds itself. The directly built actions are new instances on
 * each call; for delegated ones, what comes back is whatever the target factory produces.
 */
using System.Collections.Immutable;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class ContextMenuActionFactory : IContextMenuActionFactory
    {
        /// <summary>
        /// These five sub-factories receive every delegated call, so replacing one changes the
        /// actions produced for its whole group without touching this class.
        /// </summary>
        private readonly IShareActionFactory shareActionFactory;
        private readonly ICheckinCheckoutActionFactory checkinCheckoutActionFactory;
        private readonly ITransferActionFactory transferActionFactory;
        private readonly IRequestActionFactory requestActionFactory;
        private readonly ISyncActionFactory syncActionsFactory;
        /// <summary>
        /// The services from here down feed only the three actions this class builds itself:
        /// workflow, open-original-location and resolve-error.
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

        /// <summary>
        /// Every argument is stored as given, without validation; conflictResolutionWindowManager
        /// and conflictDetectionService are used only by GetResolveAction.
        /// </summary>
        public ContextMenuActionFactory(
            IShareActionFactory shareActionFactory,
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
            IConflictDetectionService conflictDetectionService)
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
        }

        /// <summary>
        /// Upload takes the destination folder; how the action is built is left entirely to the
        /// transfer factory.
        /// </summary>
        public IContextMenuAction GetUpload(FileSystemFolder destination)
        {
            return this.transferActionFactory.GetUpload(destination);
        }

        /// <summary>
        /// Download needs both the parent folder and the selected items, and the array is handed
        /// through without filtering.
        /// </summary>
        public IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload)
        {
            return this.transferActionFactory.GetDownload(parent, itemsToDownload);
        }

        /// <summary>
        /// This action is built here rather than in a sub-factory; it needs only the permission and
        /// reporting services plus the file, passed as named arguments matching the action's
        /// constructor.
        /// </summary>
        public IContextMenuAction GetInitiateWorkflow(File file)
        {
            return new InitiateWorkflowAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                file: file);
        }

        /// <summary>
        /// The four check-in/check-out methods forward to the check-in/check-out factory, which
        /// creates a fresh view model for each action.
        /// </summary>
        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            return this.checkinCheckoutActionFactory.GetDiscardCheckOut(fileToDiscard);
        }

        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            return this.checkinCheckoutActionFactory.GetCheckOutWithPrompt(fileToCheckOut);
        }

        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            return this.checkinCheckoutActionFactory.GetSilentCheckOut(fileToCheckOut);
        }

        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            return this.checkinCheckoutActionFactory.GetCheckIn(fileToCheckIn);
        }

        /// <summary>
        /// This action draws on the largest set of directly held services: mount points, item and
        /// remote-item lookups, the path helper and the process helper, alongside permission,
        /// reporting and the logger.
        /// </summary>
        public IContextMenuAction GetOpenOriginalLocationAction(Item item)
        {
            return new OpenOriginalLocationAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                logger: this.logger,
                mountPointService: this.mountPointService,
                itemService: this.itemService,
                pathHelper: this.pathHelper,
                remoteItemService: this.remoteItemService,
                item: item,
                processHelper: this.processHelper);
        }

        /// <summary>
        /// Sync and unsync go through one sub-factory, which tells them apart by the SyncReason
        /// value it attaches.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return this.syncActionsFactory.GetSyncAction(items);
        }

        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
        {
            return this.syncActionsFactory.GetUnsyncAction(items);
        }

        public IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return this.shareActionFactory.GetShareByEmailAction(parentFolder, itemsToShare);
        }

        /// <summary>
        /// In the share factory, link sharing is resolved through a feature flag, so the concrete
        /// action type returned here can vary; the email and email-app variants are constructed
        /// directly there.
        /// </summary>
        public IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return this.shareActionFactory.GetShareByLinkAction(parentFolder, itemsToShare);
        }

        public IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return this.shareActionFactory.GetShareByEmailAppAction(parentFolder, itemsToShare);
        }

        /// <summary>
        /// Request actions take only the target folder; the request factory decides which services
        /// each one receives.
        /// </summary>
        public IContextMenuAction GetRequestByEmailAction(Folder folder)
        {
            return this.requestActionFactory.GetRequestByEmailAction(folder);
        }

        public IContextMenuAction GetRequestByLinkAction(Folder folder)
        {
            return this.requestActionFactory.GetRequestByLinkAction(folder);
        }

        public IContextMenuAction GetRequestByEmailAppAction(Folder folder)
        {
            return this.requestActionFactory.GetRequestByEmailAppAction(folder);
        }

        /// <summary>
        /// Resolve-error accepts any file-system item and combines the conflict window manager and
        /// detection service with permission, reporting and logging.
        /// </summary>
        public IContextMenuAction GetResolveAction(IFileSystemItem item)
        {
            return new ResolveErrorAction(
                item: item,
                conflictResolutionWindowManager: this.conflictResolutionWindowManager,
                conflictDetectionService: this.conflictDetectionService,
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                logger: this.logger);
        }
    }
}

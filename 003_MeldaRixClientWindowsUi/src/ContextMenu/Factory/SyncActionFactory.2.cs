/*
 * Creates sync context-menu actions for a set of file-system items. Syncing and unsyncing produce
 * the same SyncAction type, built by one private method, and differ only in the SyncReason passed
 * in.
 */
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using System.Collections.Immutable;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class SyncActionFactory : ISyncActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly ISyncService syncService;

        public SyncActionFactory(
            IPermissionService permissionService,
            IReportingService reportingService,
            IFileSystemNotifier fileSystemNotifier,
            ISyncService syncService)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.fileSystemNotifier = fileSystemNotifier;
            this.syncService = syncService;
        }

        /// <summary>
        /// Sync tags the items with SyncReason.Sync as their new reason.
        /// </summary>
        public IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items)
            => this.GetSyncAction(items, SyncReason.Sync);

        /// <summary>
        /// Unsync reuses the same construction path but supplies SyncReason.Cloud as the new
        /// reason.
        /// </summary>
        public IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items)
            => this.GetSyncAction(items, SyncReason.Cloud);

        /// <summary>
        /// The private overload is selected by its extra parameter; the items array is passed to
        /// the action unchanged.
        /// </summary>
        private IContextMenuAction GetSyncAction(
            ImmutableArray<IFileSystemItem> items,
            SyncReason newReason)
        {
            return new SyncAction(
                this.permissionService,
                this.reportingService,
                this.syncService,
                this.fileSystemNotifier,
                items,
                newReason);
        }
    }
}

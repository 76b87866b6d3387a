/*
 * Marks file-system items as synced or unsynced. Execute sends one analytics event for the whole
 * selection, then handles the items in order. Each item is sent to the sync service by its
 * concrete type and its sync reason. After each item it schedules delayed Explorer notifications
 * so the overlay icons refresh. CanExecute always allows the action. An item of another type, or a
 * reason other than Sync or Unsync, throws ArgumentException; items handled before that point stay
 * changed, and later ones are skipped.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    class SyncAction : ContextMenuActionBase
    {
        private readonly ISyncService syncService;
        private readonly IFileSystemNotifier explorerNotifier;
        private readonly ImmutableArray<IFileSystemItem> items;
        private readonly SyncReason newReason;

        public SyncAction(IPermissionService permissionService, IReportingService reportingService, ISyncService syncService,
                          IFileSystemNotifier explorerNotifier, ImmutableArray<IFileSystemItem> items, SyncReason newReason) 
            : base(permissionService, reportingService)
        {
            this.syncService = syncService;
            this.explorerNotifier = explorerNotifier;
            this.items = items;
            this.newReason = newReason;
        }

        public override Task Execute()
        {
            // A single event covers the selection and is sent before any item is handled, so it is
            // sent even if a later item throws.
            reportingService.SendEvent(SFWindowsEventAction.GetSyncAction(items, newReason, GetSelectionType(items)));

            // Items are handled one after another, and the first exception ends the loop.
            foreach (var item in items)
            {
                Execute(item);
            }

            return Task.CompletedTask;
        }

        protected override Task<bool> CanExecute() => Task.FromResult(true);

        /// <summary>
        /// The pattern matching decides which typed overload runs. Any type other than
        /// FileSystemFile or FileSystemFolder reaches the throw.
        /// </summary>
        private void Execute(IFileSystemItem item)
        {
            if (item is FileSystemFile file)
            {
                Execute(file);
                return;
            }
            else if (item is FileSystemFolder folder)
            {
                Execute(folder);
                return;
            }

            throw new ArgumentException($"Invalid {typeof(IFileSystemItem)} type parameter {nameof(item)}");
        }

        /// <summary>
        /// A file refreshes only its parent folder's listing, where its overlay icon appears.
        /// </summary>
        private void Execute(FileSystemFile file)
        {
            if (newReason == SyncReason.Sync)
            {
                syncService.SyncItem(file);
            }
            else if (newReason == SyncReason.Unsync)
            {
                syncService.UnsyncItem(file);
            }
            else
            {
                // The throw means the overlay refresh below is never scheduled for this item.
                ThrowUnknownSyncReason();
            }

            RefreshOverlayIcon(file.ParentPath);
        }

        /// <summary>
        /// A folder refreshes both its own contents and its parent's listing, so the icons inside
        /// it and the folder's own icon both update.
        /// </summary>
        private void Execute(FileSystemFolder folder)
        {
            if (newReason == SyncReason.Sync)
            {
                syncService.SyncItem(folder);
            }
            else if (newReason == SyncReason.Unsync)
            {
                syncService.UnsyncItem(folder);
            }
            else
            {
                ThrowUnknownSyncReason();
            }

            RefreshOverlayIcon(folder.LocalPath);
            RefreshOverlayIcon(folder.ParentPath);
        }

        private void ThrowUnknownSyncReason()
        {
            throw new ArgumentException($"Unexpected {nameof(SyncReason)}: {newReason}");
        }

        /// <summary>
        /// The notification fires 1.5 seconds later in a continuation that nobody awaits, so
        /// Execute returns before any Explorer refresh happens.
        /// </summary>
        private void RefreshOverlayIcon(InternalPath path)
        {
            Task.Delay(TimeSpan.FromSeconds(1.5)).ContinueWith(_ =>
            {
                explorerNotifier.NotifyFolderContentChange(path);
            }).Forget();
        }
    }
}

/*
 * Runs a context-menu download of selected drive items into a local folder the user picks. Execute
 * records an analytics event and checks download permission. Then, on the UI dispatcher, it asks
 * for the destination, checks upload permission when that destination is itself inside the drive,
 * and hands over to the base transfer flow. GetItemsToTransfer and Transfer share destinationPath
 * and filteredItems, so the overwrite prompts run once and the chosen subset is reused. The
 * download walks each selected item recursively, creating local folders and enqueueing one
 * external download per file, each tagged with its top-level item and a fresh root id. Items whose
 * path would be too long are collected and reported together in one dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Extensions.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Models.User;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.SystemTray;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class DownloadAction : TransferAction
    {
        private readonly IMeldaRixDriveService meldaRixDriveService;
        private readonly IFolderSelectHelper folderSelectHelper;
        private readonly IItemService itemService;
        private readonly IFileSystem fileSystem;
        private readonly ITransferQueue transferQueue;
        /// <summary>
        /// The items selected in the context menu; the permission check, the analytics event and
        /// the overwrite filter all start from this full list.
        /// </summary>
        private readonly ImmutableArray<IFileSystemItem> itemsToDownload;
        private readonly IUIDispatcherService dispatcherService;

        private readonly IPathLengthUtils pathLengthUtils;
        private readonly Folder parent;
        /// <summary>
        /// Set by Execute from the folder picker and read later by GetDestinationFolder,
        /// GetItemsToTransfer and Transfer, so those must run after Execute has chosen a folder.
        /// </summary>
        private string destinationPath;
        /// <summary>
        /// The selection minus the items the user declined to overwrite; null means the overwrite
        /// prompts have not run yet for the current Execute.
        /// </summary>
        private IReadOnlyCollection<IFileSystemItem> filteredItems;

        public DownloadAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IMeldaRixDriveService meldaRixDriveService,
            IItemService itemService,
            IFolderSelectHelper folderSelectHelper,
            IMessenger messenger,
            IFileSystem fileSystem,
            ITransferQueue transferQueue,
            IUIDispatcherService dispatcherService,
            IInternalActionService internalActionService,
            IActionService actionService,
            IMountPointService mountPointService,
            ILogger logger,
            IPathLengthUtils pathLengthUtils,
            ImmutableArray<IFileSystemItem> itemsToDownload,
            Folder parent
        ) : base(permissionService, reportingService, messenger, internalActionService, actionService, mountPointService, itemService, logger)
        {
            this.meldaRixDriveService = meldaRixDriveService;
            this.itemService = itemService;
            this.folderSelectHelper = folderSelectHelper;
            this.dispatcherService = dispatcherService;
            this.itemsToDownload = itemsToDownload;
            this.fileSystem = fileSystem;
            this.transferQueue = transferQueue;
            this.parent = parent;
            this.pathLengthUtils = pathLengthUtils;
        }

        protected override Task<bool> CanExecute() => Task.FromResult(permissionService.CanDownload(itemsToDownload.Cast<Item>(), parent));

        public override async Task Execute()
        {
            // The event is sent before the permission check, so denied attempts are counted too,
            // with the selection kind and count.
            reportingService.SendEvent(SFWindowsEventAction.GetContextMenuDownload(GetSelectionType(itemsToDownload), itemsToDownload.Count()));

            if(!await CanExecute())
            {
                return;
            }

            dispatcherService.CheckBeginInvokeOnUI(async () =>
            {
                // Cleared so that a filter left from an earlier run of this action is not reused
                // for a new destination.
                filteredItems = null;
                destinationPath = GetDestinationPath();
                // Null means the folder picker was cancelled; nothing is reported or downloaded.
                if(destinationPath is null)
                {
                    return;
                }

                if(!await CanDownloadToDestination(destinationPath))
                {
                    new MessageWindow(AppResources.Message_UnableToDownload_Description)
                    {
                        TitleText = AppResources.Message_UnableToDownload_Title, HasCancelButton = false
                    }.Show();

                    return;
                }

                await TransferItems();
            });
        }

        protected override async Task Transfer()
        {
            // If GetItemsToTransfer already ran, its filtered list is reused; otherwise the
            // overwrite prompts run here, so they still happen once.
            await DownloadToLocationAsync(destinationPath, filteredItems ?? await GetItemsToBeDownloaded(itemsToDownload, destinationPath));
        }

        protected override Task<string> GetDestinationFolder()
        {
            return Task.FromResult(destinationPath);
        }

        /// <summary>
        /// The overwrite prompts run here, and the returned paths leave out the items the user
        /// chose not to overwrite.
        /// </summary>
        protected override async Task<IEnumerable<string>> GetItemsToTransfer()
        {
            filteredItems = await GetItemsToBeDownloaded(itemsToDownload, destinationPath);

            return filteredItems.Select(item => item.LocalPath.ToString());
        }

        private string GetDestinationPath()
        {
            return folderSelectHelper.TrySelectFolder(out var path) ? path : null;
        }

        /// <summary>
        /// A destination outside the drive yields no internal items and is allowed. One inside the
        /// drive is allowed only when the user may upload to the first item found there, which is
        /// cast to Folder.
        /// </summary>
        private async Task<bool> CanDownloadToDestination(string destinationPath)
        {
            var localItems = await meldaRixDriveService.GetInternalItemsAsync(new[] {destinationPath});
            return !localItems.Any() || await permissionService.CanUpload((Folder)localItems.First());
        }

        private async Task DownloadToLocationAsync(string destinationFolderPath, IEnumerable<IFileSystemItem> items)
        {
            // With nothing left after filtering, no queue message is sent and no dialog is shown.
            if(!items.Any())
            {
                return;
            }

            // The count is of top-level selected items, not of the files found later inside
            // folders.
            messenger.Send(new ItemsAddedToQueueMessage(TransferType.ExternalDownload, items.Count()));

            foreach(var itemToDownload in items)
            {
                // Each top-level item gets its own GUID in "D" form, and every file under it is
                // enqueued with that id and that top-level item, so all of a folder's files share
                // one root.
                string rootId = Guid.NewGuid().ToString("D");
                await TraverseAndCreateFileDownloadsAsync(itemToDownload, destinationFolderPath, itemToDownload, rootId);
            }

            // Path-length failures are gathered during the whole walk and shown in a single dialog
            // at the end.
            if(itemsWithPathLengthViolations.Any())
            {
                ShowPathLengthErrorDialog();
            }
        }

        private IEnumerable<string> GetFilesInDestination(string destinationPath)
        {
            string[] filesInDestination;
            try
            {
                // Only names returned by GetFiles directly in the destination are listed, so only
                // files, not subfolders, can trigger an overwrite prompt.
                filesInDestination = fileSystem.Directory.GetFiles(destinationPath)
                    .Select(Path.GetFileName)
                    .ToArray();
            }
            catch(DirectoryNotFoundException dnfe)
            {
                // A missing destination is treated as empty, so no prompts appear. The exception
                // is reported, and it is wrapped with a message when the path is blank; other IO
                // exceptions are not caught here.
                filesInDestination = Array.Empty<string>();
                reportingService.HandledException(
                    string.IsNullOrWhiteSpace(destinationPath)
                        ? new Exception("[DownloadToLocationAsync - destinationPath is null/empty", dnfe)
                        : dnfe);
            }

            return filesInDestination;
        }

        private async Task<IReadOnlyCollection<IFileSystemItem>> GetItemsToBeDownloaded(
            IEnumerable<IFileSystemItem> selectedItems,
            string destinationPath)
        {
            var fileNamesInDestination = GetFilesInDestination(destinationPath);
            var doDownload = true;

            var itemsToBeDownloaded = new List<IFileSystemItem>();

            foreach(var selectedItem in selectedItems.ToList())
            {
                // Reset for each item so that a Cancel on one item does not carry over to the
                // next.
                doDownload = true;

                // Names are matched ignoring case under the current culture; for example, a
                // selected "Report.PDF" prompts when "report.pdf" is already there.
                if(fileNamesInDestination.Any(f => selectedItem.FileName.ToString().Equals(f, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Prompts are awaited one by one, so the user answers each name clash in turn;
                    // Ok keeps the item and Cancel drops it.
                    await
                        new MessageWindow(string.Format(AppResources.Download_Overwrite_Title, selectedItem.FileName), AppResources.Download_Overwrite_Message)
                        {
                            AllowDrop = false,
                            HasOkButton = true,
                            OkCommandText = AppResources.Download_Overwrite_CommandText,
                            OkCommand = new RelayCommand(() => doDownload = true),
                            HasCancelButton = true,
                            CancelCommandText = AppResources.Cancel,
                            CancelCommand = new RelayCommand(() => doDownload = false)
                        }.ShowAsync();
                }

                if(doDownload)
                {
                    itemsToBeDownloaded.Add(selectedItem);
                }
            }

            return itemsToBeDownloaded;
        }

        private void ShowPathLengthErrorDialog()
        {
            // Shows every collected too-long item in one window, posted through the UI dispatcher.
            dispatcherService.CheckBeginInvokeOnUI(()
                => new PathTooLongMessageWindow(itemsWithPathLengthViolations).Show());
        }

        private async Task TraverseAndCreateFileDownloadsAsync(IFileSystemItem item, string path, IFileSystemItem rootItem, string rootId)
        {
            // Items that are neither FileSystemFile nor FileSystemFolder are skipped without any
            // report.
            switch(item)
            {
                case FileSystemFile file:
                    AddFileDownload(file, path, rootItem, rootId);
                    break;
                case FileSystemFolder folder:
                    await CreateAndDownloadFolderAsync(folder, path, rootItem, rootId);
                    break;
            }
        }

        private void AddFileDownload(FileSystemFile file, string destination, IFileSystemItem rootItem, string rootId)
        {
            // The full target path is used only for the length check; the queue gets the
            // destination folder, not this combined path.
            string combinedPath = Path.Combine(destination, file.FileName.ToString());

            // A file whose path is too long is recorded and not enqueued, and the rest of the walk
            // goes on.
            if(pathLengthUtils.IsFilePathTooLong(combinedPath))
            {
                itemsWithPathLengthViolations.Add(file);
                return;
            }

            transferQueue.EnqueueExternalDownload(file, new MountPointPath(destination), (Item)rootItem, rootId);
        }

        private async Task CreateAndDownloadFolderAsync(FileSystemFolder folder, string destination, IFileSystemItem rootItem, string rootId)
        {
            // A folder whose path is too long is recorded, and neither it nor anything under it is
            // created or enqueued.
            var destPath = fileSystem.Path.Combine(destination, folder.FileName.ToString());
            if(pathLengthUtils.IsDirectoryPathTooLong(destPath))
            {
                itemsWithPathLengthViolations.Add(folder);
                return;
            }

            // The folder is created before its children are read, so an empty or uncached folder
            // still appears locally.
            fileSystem.Directory.CreateDirectory(destPath);

            try
            {
                var (doesParentCacheExist, children) = await itemService.TryGetChildren(folder.LocalPath);
                // Without a cached child list for this folder, nothing below it is downloaded.
                if(!doesParentCacheExist || children.IsNullOrEmpty())
                {
                    return;
                }

                foreach(var child in children)
                {
                    await TraverseAndCreateFileDownloadsAsync(child, destPath, rootItem, rootId);
                }
            }
            catch(Exception ex)
            {
                // A failure while reading or walking this folder's children is reported and stops
                // only the remaining children of this folder; the caller's loop then continues
                // with the siblings.
                reportingService.HandledException(ex);
            }
        }
    }
}

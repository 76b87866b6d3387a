/*
 * Downloads selected drive items to a local folder the user picks. Execute reports the action and
 * checks download permission. Then, on the UI thread, it asks for a destination, requires upload
 * permission when that destination is itself inside the drive, and hands off to the transfer
 * pipeline. GetItemsToTransfer asks before overwriting same-named files and keeps the rest, which
 * Transfer then walks recursively: folders are created on disk and each file is enqueued as an
 * external download. Paths that would be too long are collected instead of enqueued and shown in
 * one dialog at the end.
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
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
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
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Windows;
using File = System.IO.File;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
	public class DownloadAction : TransferAction
	{
		private readonly IMeldaRixDriveService meldaRixDriveService;
		private readonly IFolderSelectHelper folderSelectHelper;
		private readonly IItemService itemService;
		private readonly IFileSystem fileSystem;
		private readonly ITransferQueue transferQueue;
		private readonly ImmutableArray<IFileSystemItem> itemsToDownload;
		private readonly IUIDispatcherService dispatcherService;
		private readonly IPathLengthUtils pathLengthUtils;
		private readonly Folder parent;
		/// <summary>
		/// Set on the UI thread by Execute before the transfer starts and read back by
		/// GetDestinationFolder, GetItemsToTransfer and Transfer; it stays null until a folder is
		/// chosen.
		/// </summary>
		private string destinationPath;
		/// <summary>
		/// The selected items left after the overwrite prompts; set by GetItemsToTransfer, which
		/// runs before Transfer.
		/// </summary>
		private IReadOnlyCollection<IFileSystemItem> itemsToBeDownloaded;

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
			Folder parent)
			: base(permissionService,
				reportingService,
				messenger,
				internalActionService,
				actionService,
				mountPointService,
				itemService,
				logger)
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

		protected override Task<bool> CanExecute()
		{
			// Every selected item is cast to Item and checked together with the parent folder.
			return Task.FromResult(permissionService.CanDownload(itemsToDownload.Cast<Item>(), parent));
		}

		public override async Task Execute()
		{
			// Sent before the permission check, so the event is reported even when the download is
			// then refused.
			reportingService.SendEvent(SFWindowsEventAction.GetContextMenuDownload(
				GetSelectionType(itemsToDownload), itemsToDownload.Count()));

			if (!await CanExecute())
			{
				return;
			}

			// The queued work is not awaited, so Execute can return before the folder picker, the
			// overwrite prompts and the enqueueing finish.
			dispatcherService.CheckBeginInvokeOnUI(async () =>
			{
				destinationPath = GetDestinationPath();
				// Null means the folder picker returned no selection, so nothing further happens.
				if (destinationPath == null)
				{
					return;
				}

				if (!await CanDownloadToDestination(destinationPath))
				{
					new MessageWindow(AppResources.Message_UnableToDownload_Description)
					{
						TitleText = AppResources.Message_UnableToDownload_Title,
						HasCancelButton = false,
					}.Show();

					return;
				}

				await TransferItems();
			});
		}

		protected override async Task Transfer()
		{
			await DownloadToLocationAsync(destinationPath, itemsToBeDownloaded);
		}

		protected override Task<string> GetDestinationFolder()
		{
			return Task.FromResult(destinationPath);
		}

		protected override async Task<IEnumerable<string>> GetItemsToTransfer()
		{
			itemsToBeDownloaded = await GetItemsToBeDownloaded(itemsToDownload, destinationPath);
			// Returns each kept item's LocalPath, not a path under the destination.
			return itemsToBeDownloaded.Select(item => item.LocalPath.ToString());
		}

		private string GetDestinationPath()
		{
			if (folderSelectHelper.TrySelectFolder(out var selectedFolder))
			{
				return selectedFolder;
			}

			return null;
		}

		private async Task<bool> CanDownloadToDestination(string destinationPath)
		{
			// An empty result means the chosen path is outside the drive and is always allowed.
			// Otherwise the first match is cast to Folder and must allow uploads, since the
			// download would write into the drive.
			var items = await meldaRixDriveService.GetInternalItemsAsync(new[] { destinationPath });
			return !items.Any() || await permissionService.CanUpload((Folder)items.First());
		}

		private async Task DownloadToLocationAsync(string destinationFolderPath,
			IEnumerable<IFileSystemItem> items)
		{
			// An empty list, for example when every overwrite prompt was cancelled, sends no queue
			// message and shows no dialog.
			if (!items.Any())
			{
				return;
			}

		    // Counts top-level selected items, not the files beneath them: one folder holding 10
		    // files counts as 1.
		    messenger.Send(new ItemsAddedToQueueMessage(TransferType.ExternalDownload, items.Count()));

			foreach (var item in items)
			{
				// Each top-level item gets its own new hyphenated GUID, passed along with every
				// file enqueued beneath it.
				var rootId = Guid.NewGuid().ToString("D");
				await TraverseAndCreateFileDownloadsAsync(item, destinationFolderPath, item, rootId);
			}

			// Checked only after every root is traversed, so the violations from all of them
			// appear in one dialog.
			if (itemsWithPathLengthViolations.Any())
			{
				ShowPathLengthErrorDialog();
			}
		}

		private IEnumerable<string> GetFilesInDestination(string destinationPath)
		{
			string[] filesInDestination;
			try
			{
				// Only files are listed, not subdirectories, so a selected folder whose name
				// matches an existing directory gets no overwrite prompt.
				filesInDestination = fileSystem.Directory.GetFiles(destinationPath)
					.Select(Path.GetFileName)
					.ToArray();
			}
			catch (DirectoryNotFoundException dnfe)
			{
				// A missing destination is treated as empty, so no prompts appear. The exception
				// is still reported, wrapped with a note when the path is blank.
				filesInDestination = new string[] { };
				reportingService.HandledException(
					string.IsNullOrWhiteSpace(destinationPath)
						? new Exception("[DownloadToLocationAsync - destinationPath is null/empty", dnfe)
						: dnfe);
			}

			return filesInDestination;
		}

		private async
			Task<IReadOnlyCollection<IFileSystemItem>>
			GetItemsToBeDownloaded(
				IEnumerable<IFileSystemItem> selectedItems,
				string destinationPath)
		{
			var fileNamesInDestination = GetFilesInDestination(destinationPath);
			var doDownload = true;

			var selectedItemsList = selectedItems.ToList();
			var itemsToBeDownloaded = new List<IFileSystemItem>();
			foreach (var selectedItem in selectedItemsList)
			{
				// Reset for each item, so a cancelled prompt does not skip later items. Only the
				// Cancel command clears it, so closing the prompt any other way keeps the item.
				doDownload = true;
				// The match ignores case under the current culture, so Report.PDF matches
				// report.pdf.
				if (fileNamesInDestination.Any(f => selectedItem.FileName.ToString().Equals(f, StringComparison.CurrentCultureIgnoreCase)))
				{
					await new MessageWindow(
					string.Format(AppResources.Download_Overwrite_Title, selectedItem.FileName),
					AppResources.Download_Overwrite_Message)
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

				if (doDownload)
				{
					itemsToBeDownloaded.Add(selectedItem);
				}
			}

			return itemsToBeDownloaded;
		}

		private void ShowPathLengthErrorDialog()
		{
			dispatcherService.CheckBeginInvokeOnUI(() =>
			{
				new PathTooLongMessageWindow(itemsWithPathLengthViolations).Show();
			});
		}

		private async Task TraverseAndCreateFileDownloadsAsync(
			IFileSystemItem item,
			string path,
			IFileSystemItem rootItem,
			string rootId)
		{
			// Items that are neither files nor folders fall through and are ignored.
			switch (item)
			{
				case FileSystemFile file:
					AddFileDownload(file, path, rootItem, rootId);
					break;
				case FileSystemFolder folder:
					await CreateAndDownloadFolderAsync(folder, path, rootItem, rootId);
					break;
			}
		}

		private void AddFileDownload(
			FileSystemFile file,
			string destination,
			IFileSystemItem rootItem,
			string rootId)
		{
			// The length check uses the full file path, but the queue gets the containing folder.
			// For example, C:\Out and a.txt are checked as C:\Out\a.txt and queued with
			// destination C:\Out.
			var destPath = Path.Combine(destination, file.FileName.ToString());

			if (pathLengthUtils.IsFilePathTooLong(destPath))
			{
				// A file whose path is too long is recorded and skipped; the traversal goes on.
				itemsWithPathLengthViolations.Add(file);

				return;
			}

			transferQueue.EnqueueExternalDownload(file, new MountPointPath(destination), (Item)rootItem, rootId);
		}

		private async Task CreateAndDownloadFolderAsync(
			FileSystemFolder folder,
			string destination,
			IFileSystemItem rootItem,
			string rootId)
		{
			var destPath = fileSystem.Path.Combine(destination, folder.FileName.ToString());

			// A folder whose own path is too long is recorded, and none of its contents are
			// visited.
			if (pathLengthUtils.IsDirectoryPathTooLong(destPath))
			{
				itemsWithPathLengthViolations.Add(folder);

				return;
			}

			// Created before the children are fetched, so a folder with no children, or with
			// unreadable ones, still appears as an empty directory. This call is outside the try,
			// so its failures reach the caller.
			fileSystem.Directory.CreateDirectory(destPath);
			try
			{
				// For example, with destination C:\Out and folder Docs holding a.txt, C:\Out\Docs
				// is created and a.txt is enqueued with destination C:\Out\Docs, under the same
				// rootItem and rootId.
				var (success, children) = await itemService.TryGetChildren(folder.LocalPath);
				if (!success || children.IsNullOrEmpty())
				{
					return;
				}

				foreach (var child in children)
				{
					await TraverseAndCreateFileDownloadsAsync(child, destPath, rootItem, rootId);
				}
			}
			catch (Exception e)
			{
				// A failure while listing or traversing children is reported and swallowed; files
				// already enqueued from this folder stay queued.
				reportingService.HandledException(e);
			}
		}
	}
}

/*
 * Contract for creating context menu actions: one method per kind of action, each returning an
 * IContextMenuAction for a given folder, file, item or set of items. It covers transfers, check-in
 * and check-out, sync state, sharing, requests and conflict resolution.
 */
using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using Folder = MeldaRix.Api.Client.Models.Folder;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IContextMenuActionFactory
    {
        IContextMenuAction GetUpload(FileSystemFolder destination);
        IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload);
        IContextMenuAction GetInitiateWorkflow(File file);
        IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard);
        /// <summary>
        /// Two check-out entries exist, one that prompts and one that is silent; callers choose by
        /// calling the matching method.
        /// </summary>
        IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut);
        IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut);
        IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn);
        IContextMenuAction GetOpenOriginalLocationAction(Item item);
        /// <summary>
        /// Sync and unsync take the same item set and differ only in the target state.
        /// </summary>
        IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items);
        IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items);
        IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);
        IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);
        IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);
        IContextMenuAction GetRequestByEmailAction(Folder folder);
        IContextMenuAction GetRequestByLinkAction(Folder folder);
        IContextMenuAction GetRequestByEmailAppAction(Folder folder);
        IContextMenuAction GetResolveAction(IFileSystemItem item);
    }
}

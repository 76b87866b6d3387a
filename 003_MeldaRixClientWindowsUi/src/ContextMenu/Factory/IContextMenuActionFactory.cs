using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using System.Collections.Immutable;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Declares the transfer, check-in/check-out, sync, share and request factory methods with
    /// identical signatures, plus workflow, original-location and resolve actions.
    /// </summary>
    public interface IContextMenuActionFactory
    {
        /// <summary>
        /// Gets the transfer upload action.
        /// </summary>
        IContextMenuAction GetUpload(FileSystemFolder destination);

        /// <summary>
        /// Gets the transfer download action.
        /// </summary>
        IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload);

        /// <summary>
        /// Gets the initiate workflow action.
        /// </summary>
        IContextMenuAction GetInitiateWorkflow(File file);

        /// <summary>
        /// Gets the discard check out action.
        /// </summary>
        IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard);

        /// <summary>
        /// Gets the check out with prompt action.
        /// </summary>
        IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut);

        /// <summary>
        /// Gets the check out action with no user input.
        /// </summary>
        IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut);

        /// <summary>
        /// Gets the check in action.
        /// </summary>
        IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn);

        /// <summary>
        /// Gets the open original location action.
        /// </summary>
        IContextMenuAction GetOpenOriginalLocationAction(Item item);

        /// <summary>
        /// Gets the sync action.
        /// </summary>
        IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items);

        /// <summary>
        /// Gets the un-sync action.
        /// </summary>
        IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items);

        /// <summary>
        /// Gets the email share action.
        /// </summary>
        IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);

        /// <summary>
        /// Gets the link share action.
        /// </summary>
        IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);

        /// <summary>
        /// Gets the email app share action.
        /// </summary>
        IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);

        /// <summary>
        /// Gets the request email action.
        /// </summary>
        IContextMenuAction GetRequestByEmailAction(Folder folder);

        /// <summary>
        /// Gets the request link action.
        /// </summary>
        IContextMenuAction GetRequestByLinkAction(Folder folder);

        /// <summary>
        /// Gets the request email app action.
        /// </summary>
        IContextMenuAction GetRequestByEmailAppAction(Folder folder);

        /// <summary>
        /// Gets the resolve action.
        /// </summary>
        IContextMenuAction GetResolveAction(IFileSystemItem item);
    }
}

using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Upload needs a local folder item as its destination; download needs the API parent folder
    /// plus local items.
    /// </summary>
    public interface ITransferActionFactory
    {
        /// <summary>
        /// Gets the transfer upload action.
        /// </summary>
        IContextMenuAction GetUpload(FileSystemFolder destination);

        /// <summary>
        /// Gets the transfer download action.
        /// </summary>
        IContextMenuAction GetDownload(Folder parent, ImmutableArray<IFileSystemItem> itemsToDownload);
    }
}

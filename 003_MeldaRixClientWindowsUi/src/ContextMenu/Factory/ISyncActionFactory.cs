using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using System.Collections.Immutable;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Sync and unsync take the whole selection as one array and return a single action.
    /// </summary>
    public interface ISyncActionFactory
    {
        /// <summary>
        /// Gets the sync action.
        /// </summary>
        IContextMenuAction GetSyncAction(ImmutableArray<IFileSystemItem> items);

        /// <summary>
        /// Gets the un-sync action.
        /// </summary>
        IContextMenuAction GetUnsyncAction(ImmutableArray<IFileSystemItem> items);
    }
}

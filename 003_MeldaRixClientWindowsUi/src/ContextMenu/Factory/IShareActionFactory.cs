using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Share actions take API Item models plus their parent Folder. The methods differ only in
    /// delivery: email, link, email app or the unified share windows.
    /// </summary>
    public interface IShareActionFactory
    {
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
        /// Gets the share action of the unified share windows.
        /// </summary>
        IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare);
    }
}

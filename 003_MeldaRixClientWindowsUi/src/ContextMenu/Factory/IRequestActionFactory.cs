using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Each request targets exactly one folder; there is no overload for several folders.
    /// </summary>
    public interface IRequestActionFactory
    {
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
    }
}

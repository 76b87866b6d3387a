using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Responsible for resolving all permitted actions within the returned <see cref="ContextMenuAction"/>.
    /// </summary>
    public interface IContextMenuPermissionService
    {
        /// <summary>
        /// Gets the allowed actions that the given items share.
        /// </summary>
        /// <param name="items">The items to base allowed actions on.</param>
        /// <returns>The allowed actions for the given items.</returns>
        Task<ContextMenuAction> GetAllowedActions(List<Item> items);

        /// <summary>
        /// Gets the allowed actions for the given item.
        /// </summary>
        /// <param name="item">The item to base allowed actions on.</param>
        /// <returns>The allowed actions for the given item.</returns>
        Task<ContextMenuAction> GetAllowedActions(Item item);
    }
}

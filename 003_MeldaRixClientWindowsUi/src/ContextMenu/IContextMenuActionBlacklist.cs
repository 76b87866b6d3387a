using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// The result is a flags value, so several actions can be blacklisted at once; Unspecified (0)
    /// means none.
    /// </summary>
    public interface IContextMenuActionBlacklist
    {
        /// <summary>
        /// Accepts list of items to determine if a blacklist action should be streamlined within app 
        /// </summary>
        /// <param name="selectedItems">list of items user has selected</param>
        ContextMenuAction GetBlacklistedActions(IReadOnlyList<IFileSystemItem> selectedItems);
    }
}

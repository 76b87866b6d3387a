using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Two overloads, one keyed on a path's sync rule and one on its sync state. Each returns a
    /// flags value, so results can be OR-ed with other action sets.
    /// </summary>
    public interface ISyncActions
    {
        /// <summary>
        /// Returns all sync-specific actions that should be permitted given the provided <see cref="PathSyncRule"/>.
        /// </summary>
        /// <param name="itemRule">The state to resolve state actions from.</param>
        /// <returns>The defined actions permitted by the provided <see cref="PathSyncRule"/>.</returns>
        ContextMenuAction GetAllowedActions(PathSyncRule itemRule);

        /// <summary>
        /// Returns all sync-specific actions that should be permitted given the provided <see cref="SyncState"/>.
        /// </summary>
        /// <param name="state">The state to resolve state actions from.</param>
        /// <returns>The defined actions permitted by the provided <see cref="SyncState"/>.</returns>
        ContextMenuAction GetAllowedActions(SyncState state);
    }
}

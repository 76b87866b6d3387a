/*
 * Maps an item's sync rule or sync state to the sync-related context-menu actions it allows. A
 * rule flagged by the forced-sync decider allows nothing. A cloud-only item may be synced, and a
 * synced item may be unsynced. A partially synced state allows both.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    using MeldaRix.Client.Windows.Cbfs.Sync;
    using MeldaRix.Client.Windows.Models.Enums;
    using MeldaRix.Client.Windows.Models.Types;
    using MeldaRix.Client.Windows.Ui.Enums;

    public class SyncActions : ISyncActions
    {
        private readonly IForcedOfflineSyncDecider forcedSyncDecider;

        public SyncActions(IForcedOfflineSyncDecider forcedSyncDecider)
        {
            this.forcedSyncDecider = forcedSyncDecider;
        }

        public ContextMenuAction GetAllowedActions(PathSyncRule itemRule)
        {
            // This check runs before the reason is read, so a GPO sync rule blocks both actions,
            // whatever its reason.
            if (this.forcedSyncDecider.IsGpoSyncRule(itemRule))
            {
                return ContextMenuAction.Unspecified;
            }

            switch (itemRule.Reason)
            {
                case SyncReason.Cloud:
                    return ContextMenuAction.Sync;
                case SyncReason.Sync:
                    return ContextMenuAction.Unsync;
                default:
                    // Any reason other than Cloud or Sync offers no sync action.
                    return ContextMenuAction.Unspecified;
            }
        }

        public ContextMenuAction GetAllowedActions(SyncState state)
        {
            // A partially synced state allows both directions, and every other state allows
            // neither.
            if (state == SyncState.PartiallySynced)
            {
                return ContextMenuAction.Sync | ContextMenuAction.Unsync;
            }

            return ContextMenuAction.Unspecified;
        }
    }
}

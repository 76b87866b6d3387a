// Stand-in for the product's drive model enums: MeldaRix.Client.Windows.Models.Enums.
namespace MeldaRix.Client.Windows.Models.Enums
{
    /// <summary>
    /// How an upload conflict is settled without asking the user; None asks.
    /// </summary>
    public enum FileConflictResolutionType
    {
        None,
        SaveACopy,
        Overwrite,
        Discard
    }

    public enum FileConflictType
    {
        Content,
        CheckedOut,
        MovedOrDeleted,
        Renamed
    }

    /// <summary>
    /// Whether a path is kept offline (Sync), online only (Cloud), or taken out of sync (Unsync).
    /// </summary>
    public enum SyncReason
    {
        Cloud,
        Sync,
        Unsync
    }

    /// <summary>
    /// The offline state a crawl found for a folder and what lies below it.
    /// </summary>
    public enum SyncState
    {
        NotSynced,
        Synced,
        PartiallySynced
    }
}

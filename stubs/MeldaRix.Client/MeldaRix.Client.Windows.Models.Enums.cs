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
    /// Whether a path is kept offline (Sync) or online only (Cloud); taking a path out of sync
    /// (Unsync) leaves it online only, so the two are one state.
    /// </summary>
    public enum SyncReason
    {
        Cloud,
        Sync,
        Unsync = Cloud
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

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// What the analysis before a migration found.
    /// </summary>
    public enum PreMigrationAnalysisResult
    {
        NoError,
        GenericError,
        NoInternet,
        LowDiskSpaceError,
        PendingActions,
        FailedToMoveSyncRoot,
        FailedToStopSync,
        Canceled
    }
}

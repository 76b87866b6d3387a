/*
 * Lists the outcomes a migration can report; Success is the only non-failure value.
 */
namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// How a migration ended.
    /// </summary>
    public enum MigrationResult
    {
        Success,
        GenericError,
        NetworkError,
        LowDiskspaceError,
        PendingActions,
        FailedToMoveSyncRoot,
        SyncUninstallError
    }
}

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// Whether the synced files are moved or copied into the drive.
    /// </summary>
    public enum MigrationMethod
    {
        NotSet,
        Move,
        Copy
    }
}

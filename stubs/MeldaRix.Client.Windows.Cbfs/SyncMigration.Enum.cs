// Stand-in for the product's sync migration states: MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum.
namespace MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum
{
    public enum SyncMigrationState
    {
        NotSet,
        PreMigrationAnalysisDone,
        MigrationMethodChosen,
        ItemMigrationDone
    }
}

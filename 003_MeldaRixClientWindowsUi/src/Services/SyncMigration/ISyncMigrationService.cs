using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// Decides when the user may move from the sync app to the drive, and runs the move.
    /// </summary>
    public interface ISyncMigrationService
    {
        void Start();

        void Stop();

        bool CanMigrate();

        bool CanPromptUserToMigrate();

        void DismissMigrationPrompt();

        void StartMigration();

        void RestartAppInMigrationMode();

        bool IsAppRunningInMigrationMode();

        SyncMigrationState GetSyncMigrationState();
    }
}

/*
 * Stores the migration's persisted state, chosen method and next prompt time.
 */
using System;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncMigrationSettings
    {
        void SetSyncMigrationState(SyncMigrationState syncMigrationState);

        SyncMigrationState GetSyncMigrationState();

        void SetMigrationMethod(MigrationMethod migrationMethod);

        MigrationMethod GetMigrationMethod();

        DateTime GetNextPromptTimeUtc();

        /// <summary>
        /// Takes no argument, so the implementation picks the next time.
        /// </summary>
        void SetNextPromptTimeUtc();
    }
}

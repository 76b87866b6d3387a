/*
 * Declares one fire-and-forget analytics call per step of the migration flow: the prompt, the
 * dashboard options, the analysis and the migration itself.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// Reports the steps of the migration flow to analytics.
    /// </summary>
    public interface ISyncMigrationAnalyticsService
    {
        void SendNotificationShown();

        void SendNotificiationClicked();

        void SendDashboardMigrateOptionClicked();

        void SendDashboardDismissOptionClicked();

        void SendDashboardEllipsisOptionsMigrateClicked();

        void SendMigrationHomeViewShown();

        /// <summary>
        /// The analysis and migration calls carry the chosen method, so each outcome can be told
        /// apart per method.
        /// </summary>
        void SendMigrationAnalysisStarted(MigrationMethod migrationMethod);

        void SendMigrationAnalysisSucceeded(MigrationMethod migrationMethod);

        /// <summary>
        /// The failure calls also carry the reason, taken from the matching result enum.
        /// </summary>
        void SendMigrationAnalysisFailed(MigrationMethod migrationMethod, PreMigrationAnalysisResult preMigrationAnalysisResult);

        void SendMigrationStarted(MigrationMethod migrationMethod);

        void SendMigrationSucceeded(MigrationMethod migrationMethod);

        void SendMigrationFailed(MigrationMethod migrationMethod, MigrationResult migrationResult);
    }
}

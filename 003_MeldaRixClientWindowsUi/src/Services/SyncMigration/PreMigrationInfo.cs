/*
 * Settable property bag that pairs a migration method and an analysis result with a flag, an item
 * count and two byte figures; it has no behavior.
 */
namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    using ViewModels.SyncMigration;

    public class PreMigrationInfo
    {
		public MigrationMethod MigrationMethod { get; set; }

		public bool FreshAnalysis { get; set; }

		public PreMigrationAnalysisResult PreMigrationAnalysisResult { get; set; }

		public long ItemsToMigrateCount { get; set; }

		public long ItemsToMigrateSizeBytes { get; set; }

		public long MoreDiskBytesNeeded { get; set; }
	}
}

/*
 * A message with one settable property that holds pre-migration info.
 */
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
	public class PreMigrationAnalysisDoneMessage
	{
		public PreMigrationInfo PreMigrationInfo { get; set; }
	}
}

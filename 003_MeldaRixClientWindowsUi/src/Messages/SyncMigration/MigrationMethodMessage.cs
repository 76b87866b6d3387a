/*
 * A message with one settable property that holds a migration method.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
	public class MigrationMethodMessage
	{
		public MigrationMethod MigrationMethod { get; set; }
	}
}

/*
 * A message with a settable percentage; nothing here limits it to 0–100.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class UpdateDownloadProgressMessage
	{
		public int PercentComplete { get; set; }
	}
}

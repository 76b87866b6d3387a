/*
 * An empty message type that carries no data; only its type is meaningful.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class OpenFileExplorerMessage
	{
	}
}

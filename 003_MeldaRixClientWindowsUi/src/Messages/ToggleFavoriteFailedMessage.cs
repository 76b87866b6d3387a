/*
 * A message that carries, in a get-only property, the item concerned.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class ToggleFavoriteFailedMessage
	{
		public Item Item { get; }

		public ToggleFavoriteFailedMessage(Item item)
		{
			Item = item;
		}
	}
}

/*
 * A message that carries, in a get-only property, the text to show.
 */
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class ShowErrorMessageWindowMessage
	{
		public string Message { get; }

		public ShowErrorMessageWindowMessage(string message)
		{
			Message = message;
		}
	}
}

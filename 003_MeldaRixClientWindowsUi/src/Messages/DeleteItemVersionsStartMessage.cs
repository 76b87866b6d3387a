/*
 * A message that carries, in a readonly field, how many versions are to be deleted.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class DeleteItemVersionsStartMessage
	{
		public readonly int NumberOfVersionsToBeDeleted;

		public DeleteItemVersionsStartMessage(int numberOfVersionsToBeDeleted)
		{
			NumberOfVersionsToBeDeleted = numberOfVersionsToBeDeleted;
		}
	}
}

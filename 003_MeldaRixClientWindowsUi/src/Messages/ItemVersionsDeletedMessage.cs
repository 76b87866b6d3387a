namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class ItemVersionsDeletedMessage
	{
		// number of versions was actually deleted
		public readonly int NumberOfVersionsDeleted;

		// if all versions deleted, the item is deleted in the server
		public readonly bool ItemDeleted;

		/// <summary>
		/// When itemDeleted is true, the count covered every version of the item.
		/// </summary>
		public ItemVersionsDeletedMessage(int numberOfVersionsDeleted, bool itemDeleted)
		{
			NumberOfVersionsDeleted = numberOfVersionsDeleted;
			ItemDeleted = itemDeleted;
		}
	}
}

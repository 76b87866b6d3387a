namespace MeldaRix.Client.Windows.Ui.Messages
{
	/// <summary>
	/// Issued when a nps survey window needs to be closed.
	/// </summary>
	public class ClearCurrentSurveyMessage
	{
	}
}

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    /// <summary>
    /// Shows an error message with an OK button.
    /// </summary>
    public class ErrorDialog : MessageDialog
    {
        public ErrorDialog(string message)
            : base(message)
        {
        }
    }
}

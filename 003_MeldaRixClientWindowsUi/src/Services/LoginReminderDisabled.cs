namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Implements the login reminder contract with a Start that does nothing.
    /// </summary>
    public class LoginReminderDisabled : ILoginReminder
    {
        public void Start()
        {
        }
    }
}

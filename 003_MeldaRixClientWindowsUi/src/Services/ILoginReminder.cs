namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Reminds a signed-out user to sign in again.
    /// </summary>
    public interface ILoginReminder
    {
        void Start();
    }
}

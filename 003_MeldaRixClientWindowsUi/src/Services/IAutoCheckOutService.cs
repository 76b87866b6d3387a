namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Checks files out when they are opened and back in when they are closed.
    /// </summary>
    public interface IAutoCheckOutService
    {
        void Start();

        void Stop();
    }
}

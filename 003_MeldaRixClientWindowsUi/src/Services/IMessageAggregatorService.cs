namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Gathers bursts of same-kind notifications into one message.
    /// </summary>
    public interface IMessageAggregatorService
    {
        void Start();

        void Stop();
    }
}

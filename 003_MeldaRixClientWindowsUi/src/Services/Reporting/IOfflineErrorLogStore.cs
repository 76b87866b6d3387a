using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Services.Reporting
{
    /// <summary>
    /// Keeps error reports made while offline until they can be sent.
    /// </summary>
    public interface IOfflineErrorLogStore<T>
    {
        void Queue(T message);

        IEnumerable<T> GetOfflineMessages();
    }
}

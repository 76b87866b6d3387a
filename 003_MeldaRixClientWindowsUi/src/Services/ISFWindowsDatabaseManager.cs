using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// The databases of the signed-in user on this client.
    /// </summary>
    public interface ISFWindowsDatabaseManager : IDatabaseManager
    {
    }
}

/*
 * Contract for starting connector authentication from given parameters, optionally forced; the
 * task yields a bool.
 */
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;

namespace MeldaRix.Client.Windows.Ui.ConnectorAuth
{
    public interface IConnectorAuthService
    {
        Task<bool> StartAuthentication(ConnectorAuthParams connectorAuthParams, bool forceAuth);
    }
}

// Stand-in for the product's connector sign-in: MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth
{
    public interface IConnectorAuthCache
    {
    }

    public class ConnectorAuthCache : IConnectorAuthCache
    {
    }

    public interface IConnectorAuthHelper
    {
    }

    public class ConnectorAuthHelper : IConnectorAuthHelper
    {
    }

    public interface IConnectorAuthInitiator
    {
        Task InitiateConnectorAuth(InternalPath connectorPath);
    }

    /// <summary>
    /// Asks the app, through the messenger, to sign in to the connector at the path; a sign-in the
    /// user asks for is always forced.
    /// </summary>
    public class ConnectorAuthInitiator : IConnectorAuthInitiator
    {
        private readonly IMessenger messenger;

        public ConnectorAuthInitiator(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public Task InitiateConnectorAuth(InternalPath connectorPath)
        {
            messenger.Send(new ConnectorAuthMessage(new ConnectorAuthParams(connectorPath), true));
            return Task.CompletedTask;
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO
{
    public interface IConnectorSsoAuthService
    {
        Task Load();

        void Unload();

        Task AuthenticateConnectorsForVda();
    }

    /// <summary>
    /// Connector single sign-on on a VDA is not rebuilt: there is nothing to load and no VDA
    /// connector to sign in to.
    /// </summary>
    public class ConnectorSsoAuthService : IConnectorSsoAuthService
    {
        public Task Load()
        {
            return Task.CompletedTask;
        }

        public void Unload()
        {
        }

        public Task AuthenticateConnectorsForVda()
        {
            return Task.CompletedTask;
        }
    }

    public interface ISsoAuthHelper
    {
    }

    public class SsoAuthHelper : ISsoAuthHelper
    {
    }
}

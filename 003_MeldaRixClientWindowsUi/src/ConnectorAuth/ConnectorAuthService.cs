using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ConnectorAuth
{
    /// <summary>
    /// Signs in to the connector at a drive path: its host is asked for a user name and password
    /// in the connector sign-in window, which answers with a ConnectorAuthCompleteMessage when it
    /// closes.
    /// </summary>
    public class ConnectorAuthService : IConnectorAuthService
    {
        private const string LogTag = "[ConnectorAuthService]";

        private readonly IItemService itemService;
        private readonly IInternalActionService internalActionService;
        private readonly IMeldaRixClient client;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly ILogger logger;

        public ConnectorAuthService(IItemService itemService, IInternalActionService internalActionService, IMeldaRixClient client,
            IMessenger messenger, IUIDispatcherService dispatcherService, ILogger logger)
        {
            this.itemService = itemService;
            this.internalActionService = internalActionService;
            this.client = client;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.logger = logger;
        }

        /// <summary>
        /// A connector whose host already has credentials is not asked again unless forceAuth is
        /// set. While a sign-in window is open, a second request brings that window forward and
        /// takes its result.
        /// </summary>
        public async Task<bool> StartAuthentication(ConnectorAuthParams connectorAuthParams, bool forceAuth)
        {
            var connector = await itemService.GetAsync(connectorAuthParams.ConnectorPath);
            if (connector?.url == null)
            {
                logger.Warn($"{LogTag} No connector at {connectorAuthParams.ConnectorPath}");
                return false;
            }

            var hostUri = new Uri(connector.url.GetLeftPart(UriPartial.Authority));
            if (!forceAuth && client.GetCredential(hostUri, string.Empty) != null)
            {
                return true;
            }

            var finished = new TaskCompletionSource<ConnectorAuthResult>();
            // Kept alive: the messenger holds a handler weakly otherwise, and a collection while the
            // user signs in would drop the answer.
            messenger.Register<ConnectorAuthCompleteMessage>(this, message => finished.TrySetResult(message.Result), keepTargetAlive: true);
            try
            {
                logger.Info($"{LogTag} Signing in to {connector.Name} at {hostUri}");
                dispatcherService.CheckBeginInvokeOnUI(() => WindowManager.Show(() => new ConnectorPasswordAuthenticationWindow(
                    hostUri, connector.Name, Enumerable.Empty<AuthenticationHeader>(), connector.Id, internalActionService, messenger)));
                var result = await finished.Task;
                logger.Info($"{LogTag} Sign-in to {connector.Name}: {result}");
                return result == ConnectorAuthResult.Success;
            }
            finally
            {
                messenger.Unregister<ConnectorAuthCompleteMessage>(this);
            }
        }
    }
}

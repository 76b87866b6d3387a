/*
 * Handles proxy authentication and keeps the API client's configuration in step with the system
 * proxy. StartProxyAuth shows a credentials window. FinishProxyAuth stores the credentials it
 * receives and rebuilds the client configuration. CheckAndUpdateCurrentProxy compares the proxy
 * resolved for a host with the last one seen and refreshes the configuration only on a change.
 * Each of these steps is skipped while no user is signed in, except FinishProxyAuth.
 */
using System;
using System.Net;
using System.Windows;
using CommonServiceLocator;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class ProxyAuthHandler : IProxyAuthHandler
	{
		private static readonly string LogTag = "[PROXYHANDLER]";

		private readonly ILogger logger;
		private readonly IMessenger messenger;

		private readonly IMeldaRixClientConfigurationFactory clientConfigurationFactory;
		private IIdentityService identityService;

		/// <summary>
		/// Set by StartProxyAuth and cleared only by FinishProxyAuth, so a second window is not
		/// opened until credentials are supplied.
		/// </summary>
		private bool isAuthenticating;
		/// <summary>
		/// Last proxy seen by CheckAndUpdateCurrentProxy; null means no proxy was in use.
		/// </summary>
		private Uri currentSystemProxy;

		public ProxyAuthHandler(ILogger logger, IMessenger messenger, IMeldaRixClientConfigurationFactory clientConfigurationFactory)
		{
			this.logger = logger;
			this.messenger = messenger;
			this.clientConfigurationFactory = clientConfigurationFactory;
		}

		public void StartProxyAuth(Uri proxyHost)
		{
			if (!IsUserAuthenticated())
			{
				return;
			}

			if (isAuthenticating)
			{
				return;
			}

			isAuthenticating = true;

			// Opens the window on the UI thread, whatever thread the caller is on.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				new ProxyAuthWindow(proxyHost).Show();
			}, GalaSoft.MvvmLight.Threading.UiThreadPriority.Normal);
		}

		public void FinishProxyAuth(IWebProxy proxy, NetworkCredential proxyCredential)
		{
			isAuthenticating = false;
			// Stored on the static ConnectionService property before the refresh runs.
			ConnectionService.ProxyCredentials = proxyCredential;
			RefreshMeldaRixClientConfiguration(proxy);
		}

		public void CheckAndUpdateCurrentProxy(IWebProxy proxy, Uri host)
		{
			logger.Trace($"{LogTag} Checking if system proxy has changed");

			if(!IsUserAuthenticated())
			{
				logger.Info($"{LogTag} User is not authenticated. Skipping proxy check.");
				return;
			}

			// IWebProxy.GetProxy returns the host itself when requests to it bypass the proxy, so
			// equality below means no proxy is in use.
			var systemProxy = proxy.GetProxy(host);

			// Did GetProxy find a configured proxy server?
			if (systemProxy != host)
			{
				logger.Trace($"{LogTag} Current system proxy: {systemProxy}");

				// Have we got a current system proxy? If so, see whether it changed
				if (currentSystemProxy == null || currentSystemProxy != systemProxy)
				{
					logger.Info($"{LogTag} System proxy changed from {currentSystemProxy} to {systemProxy}");

					// Remembered before refreshing, so the same proxy does not trigger another
					// refresh on the next check.
					currentSystemProxy = systemProxy;
					RefreshMeldaRixClientConfiguration(proxy);
				}	
			}
			else
			{
				logger.Info($"{LogTag} No current system proxy");

				// If there was a previous proxy, then update the client configuration ...
				if (currentSystemProxy != null)
				{
					currentSystemProxy = null;
					RefreshMeldaRixClientConfiguration(proxy);
				}
			}
		}

		public void RefreshMeldaRixClientConfiguration(IWebProxy proxy)
		{
			try
			{
				// Until the client is registered there is nothing to reconfigure.
				if (!ServiceLocator.Current.IsRegistered<IMeldaRixClient>())
				{
					return;
				}

				var client = ServiceLocator.Current.GetInstance<IMeldaRixClient>();

				logger.Info($"{LogTag} Re-initializing MeldaRixClient with current system proxy");
				var clientConfiguration = clientConfigurationFactory.GetConfiguration();
				clientConfiguration.ProxyConfiguration = proxy;

				ConnectionService.TrySetDefaultCredentials(clientConfiguration.ProxyConfiguration);

				client.SetConfiguration(clientConfiguration);
				// Tells listeners that the client now carries a new configuration.
				messenger.Send(new MeldaRixClientChangedMessage());
			}
			catch (Exception e)
			{
				// Failures are logged by message only and are not rethrown.
				logger.Error(e.Message);
			}
		}

		private bool IsUserAuthenticated()
		{
			if (!ServiceLocator.Current.IsRegistered<IIdentityService>())
			{
				return false;
			}

			// The identity service is cached after the first lookup made once it is registered.
			if (identityService == null)
			{
				identityService = ServiceLocator.Current.GetInstance<IIdentityService>();
			}
			return identityService.AppUser != null;
		}
	}
}

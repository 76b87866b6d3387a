using System;
using System.Net;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Asks the user for proxy credentials and hands the proxy on to the client configuration.
    /// </summary>
    public interface IProxyAuthHandler
    {
        void StartProxyAuth(Uri proxyHost);

        void FinishProxyAuth(IWebProxy proxy, NetworkCredential proxyCredential);

        void CheckAndUpdateCurrentProxy(IWebProxy proxy, Uri host);

        void RefreshMeldaRixClientConfiguration(IWebProxy proxy);
    }
}

/*
 * Creates the WebView2-based LoginView page on request. It holds the dependencies received at
 * construction and passes them, unchanged, to each new page.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.WebView2;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public class WebView2LoginViewFactory : ILoginViewFactory
    {
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        private readonly IMessenger messenger;
        private readonly IEnvironmentHelper environmentHelper;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly IWebView2Service webView2Service;
        private readonly ICustomSharedKeyService customSharedKeyProvider;

        public WebView2LoginViewFactory(
            AppConfig config, 
            IOAuthService oAuthService, 
            IGpoService gpoService, 
            IMessenger messenger,
            IEnvironmentHelper environmentHelper,
            IDeviceIdProvider deviceIdProvider,
            IWebView2Service webView2Service,
            ICustomSharedKeyService customSharedKeyProvider)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.gpoService = gpoService;
            this.messenger = messenger;
            this.environmentHelper = environmentHelper;
            this.deviceIdProvider = deviceIdProvider;
            this.webView2Service = webView2Service;
            this.customSharedKeyProvider = customSharedKeyProvider;
        }

        /// <summary>
        /// Each call logs which login view is in use and returns a new LoginView instance. The
        /// logger is resolved from ServiceLocator at call time rather than held as a field.
        /// Arguments follow LoginView's parameter order, which differs from this constructor's
        /// order.
        /// </summary>
        public BasePage Get()
        {
            var logger = ServiceLocator.Current.GetInstance<ILogger>();
            logger.Info("Using LoginView with WebView2");
            return new LoginView(
                config,
                oAuthService,
                messenger,
                gpoService,
                environmentHelper,
                deviceIdProvider, 
                customSharedKeyProvider, 
                webView2Service);
        }
    }
}

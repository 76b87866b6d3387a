/*
 * Supplies the login page that uses the embedded web browser: the constructor stores seven
 * services and Get passes them on to a new LoginViewOld. Each Get call logs the choice through a
 * logger resolved from the service locator and returns a fresh page, so every caller gets its own
 * page instance.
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

namespace MeldaRix.Client.Windows.Ui.Views
{
	public class WebBrowserLoginViewFactory : ILoginViewFactory
	{
		private readonly AppConfig config;
		private readonly IOAuthService oAuthService;
		private readonly IGpoService gpoService;
		private readonly IMessenger messenger;
		private readonly IEnvironmentHelper environmentHelper;
		private readonly IDeviceIdProvider deviceIdProvider;
		private readonly ICustomSharedKeyService customSharedKeyService;

		public WebBrowserLoginViewFactory(
			AppConfig config,
			IOAuthService oAuthService,
			IGpoService gpoService,
			IMessenger messenger,
			IEnvironmentHelper environmentHelper,
			IDeviceIdProvider deviceIdProvider,
			ICustomSharedKeyService customSharedKeyService)
		{
			this.config = config;
			this.oAuthService = oAuthService;
			this.gpoService = gpoService;
			this.messenger = messenger;
			this.environmentHelper = environmentHelper;
			this.deviceIdProvider = deviceIdProvider;
			this.customSharedKeyService = customSharedKeyService;
		}

		public BasePage Get()
		{
			ServiceLocator.Current.GetInstance<ILogger>().Info("Using LoginView with WebBrowser");
			// The argument order differs from the field order here, with messenger passed before
			// gpoService, so keep it matched to the page's constructor when editing.
			return new LoginViewOld(
				this.config,
				this.oAuthService,
				this.messenger,
				this.gpoService,
				this.environmentHelper,
				this.deviceIdProvider,
				this.customSharedKeyService);
		}
	}
}

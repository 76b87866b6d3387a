/*
 * Runs the same OAuth2 authorization-code sign-in, but through the page's Browser control and its
 * Navigating and Navigated events. The constructor resolves the environment and its client
 * credentials and can show an environment picker. On load, the credentials are checked and
 * NavigateToLoginPage builds the completion URI, extra parameters and authorization URL, then
 * navigates. Each navigation URI is passed to IsCompletionUri. When the helper reports completion,
 * an error is shown in a message box, and a code goes to the LoginWindow or, when none is open, a
 * FinishWebPopAuthMessage is sent.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.WebView2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public partial class LoginViewOld : BasePage
    {
        /// <summary>
        /// Filled with a control-plane host. The resulting URI is both the redirect URI and the URI
        /// the helper matches.
        /// </summary>
        private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
        private const string DeviceId = "device_id";
        private SFEnvironment environment;
        private string appControlPlane;
        /// <summary>
        /// Rebuilt on each NavigateToLoginPage call and null before the first one.
        /// </summary>
        private OAuth2AuthenticationHelper authenticationHelper;
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IMessenger messenger;
        private readonly IGpoService gpoService;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly ICustomSharedKeyService customSharedKeyService;

        /// <summary>
        /// InitializeComponent must precede any use of EnvironmentOptions. The config credentials
        /// set below are what LoginView_Loaded validates.
        /// </summary>
        public LoginViewOld(AppConfig config, IOAuthService oAuthService, IMessenger messenger, IGpoService gpoService, IEnvironmentHelper environmentHelper,
            IDeviceIdProvider deviceIdProvider, ICustomSharedKeyService customSharedKeyService)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.messenger = messenger;
            this.gpoService = gpoService;
            this.deviceIdProvider = deviceIdProvider;
            this.customSharedKeyService = customSharedKeyService;
            this.InitializeComponent();

            this.Loaded += this.LoginView_Loaded;

            var environmentType = environmentHelper.GetEnvironment();
            this.environment = SFEnvironment.GetEnvironmentByName(environmentType);
            if (Globals.ShowEnvironmentSwitcher)
            {
                this.EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                // Selected before subscribing, so the initial value does not navigate twice.
                this.EnvironmentOptions.SelectedIndex = this.GetSelectedIndexForEnvironment(environment);
                this.EnvironmentOptions.SelectionChanged += this.EnvironmentOptions_SelectionChanged;
                this.EnvironmentOptions.Visibility = Visibility.Visible;
            }

            var clientId = OAuthHelper.GetOAuthClientId(this.environment.Type);
            var clientSecret = OAuthHelper.GetOAuthClientSecret(this.environment.Type);
            config.OAuthClientId = clientId;
            config.OAuthClientSecret = clientSecret;
            oAuthService.ClientId = clientId;
            oAuthService.ClientSecret = clientSecret;
            this.appControlPlane = this.environment.AppControlPlane;
        }

        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.Login;
            }
        }

        /// <summary>
        /// Returns the first index whose Type matches, or 0 when none does.
        /// </summary>
        private int GetSelectedIndexForEnvironment(SFEnvironment environment)
        {
            for (int i = 0; i < SFEnvironment.Environments.Count; i++)
            {
                if (SFEnvironment.Environments[i].Type == environment.Type)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Empty credentials show a message and skip navigation entirely. Otherwise the Browser
        /// control is navigated directly, with no separate initialization step.
        /// </summary>
        private void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            if (string.IsNullOrEmpty(config.OAuthClientId) || string.IsNullOrEmpty(config.OAuthClientSecret))
            {
                MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
                return;
            }

            this.NavigateToLoginPage();
        }

        private void NavigateToLoginPage()
        {
            // A GPO account overrides both the subdomain and appControlPlane. An empty subdomain
            // becomes "secure".
            string subdomain = null;
            var account = this.gpoService.Account;
            if (account is not null)
            {
                subdomain = account.Value.Subdomain;
                this.appControlPlane = account.Value.AppControlPlane;
            }

            if (string.IsNullOrEmpty(subdomain))
            {
                subdomain = "secure";
            }

            // Local environments take the host from ApiControlPlane, and all others from
            // appControlPlane.
            var uri = new Uri(string.Format(CompletionUriFormat, this.environment.Type == SFEnvironmentType.Local ? this.environment.ApiControlPlane : this.appControlPlane));
            this.authenticationHelper = new OAuth2AuthenticationHelper(uri);
            var additionalParameters = new Dictionary<string, string>
            {
                {"theme", "workspace"},
                {"requirev3", "true"}
            };
            // "secure" is never sent as a parameter; any other subdomain is sent escaped.
            if (!string.IsNullOrEmpty(subdomain) && subdomain != "secure")
            {
                additionalParameters.Add("subdomain", Uri.EscapeDataString(subdomain));
            }

            additionalParameters.Add("autoredirect", "true");
            additionalParameters.Add("device_id_supported", "true");
            var deviceId = this.deviceIdProvider.DeviceId;
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                additionalParameters.Add(LoginViewOld.DeviceId, deviceId);
            }

            string url;
            if (customSharedKeyService.HasKey)
            {
                // Hashes the client id, completion URI and "code", which must match the arguments
                // passed to GetAuthorizationUrl.
                var hashValue = customSharedKeyService.GenerateHash(oAuthService.ClientId, uri.ToString(), "code");
                additionalParameters.Add(customSharedKeyService.HashParameter, hashValue);
            }

            {
                url = this.oAuthService.GetAuthorizationUrl(this.appControlPlane, "code", this.oAuthService.ClientId, uri.ToString(), string.Empty,
                                additionalParameters, subdomain);
            }

            // Remove-then-add keeps a single subscription across repeated calls from environment
            // changes.
            Browser.Navigating -= Browser_Navigating;
            Browser.Navigating += Browser_Navigating;
            Browser.Navigated -= Browser_Navigated;
            Browser.Navigated += Browser_Navigated;

            Browser.Navigate(new Uri(url));
        }

        /// <summary>
        /// Checks the loaded URI as well. Each match handles the response again.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            this.IsCompletionUri(e.Uri);
        }

        /// <summary>
        /// Cancelling keeps the completion page from loading once its response has been handled.
        /// </summary>
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (this.IsCompletionUri(e.Uri))
            {
                e.Cancel = true;
            }
        }

        private bool IsCompletionUri(Uri uri)
        {
            IOAuthResponse response;
            if (this.authenticationHelper.IsComplete(uri, out response))
            {
                HandleOAuthResponse(response);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Errors stop with a message box. A returned device id is stored before the code is passed
        /// on.
        /// </summary>
        private void HandleOAuthResponse(IOAuthResponse response)
        {
            var oathError = response as OAuthError;
            if (oathError is not null)
            {
                MessageBox.Show(oathError.ErrorDescription, "Authentication Failed", MessageBoxButton.OK);
                return;
            }

            var code = response as OAuthAuthorizationCode;
            if (!string.IsNullOrEmpty(code.DeviceId))
            {
                this.deviceIdProvider.DeviceId = code.DeviceId;
            }

            var loginWindow = WindowManager.GetExisting<LoginWindow>() as LoginWindow;
            if (loginWindow is not null)
            {
                loginWindow.Login(code);
            }
            else
            {
                this.messenger.Send(new FinishWebPopAuthMessage(null));
            }
        }

        /// <summary>
        /// Switches environment, updates only the OAuth service credentials and the control plane,
        /// then navigates again.
        /// </summary>
        private void EnvironmentOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var environment = EnvironmentOptions.SelectedItem as SFEnvironment ?? SFEnvironment.Environments.First();
            this.environment = environment;
            var clientId = OAuthHelper.GetOAuthClientId(environment.Type);
            var clientSecret = OAuthHelper.GetOAuthClientSecret(environment.Type);
            this.oAuthService.ClientId = clientId;
            this.oAuthService.ClientSecret = clientSecret;
            this.appControlPlane = environment.AppControlPlane;
            this.NavigateToLoginPage();
        }
    }
}

/*
 * Shows the OAuth authorization page in the page's Browser control and inspects each navigation
 * for the completion address that carries the result. The constructor selects the environment,
 * copies its client id and secret into the app config and the OAuth service, and can fill an
 * environment picker. On Loaded the credentials are checked and NavigateToLoginPage builds the
 * authorization URL. That method also creates the OAuth2AuthenticationHelper used by every later
 * navigation check, and it runs again whenever the picked environment changes. A recognized reply
 * is shown as an error or handed to an open LoginWindow.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// Interaction logic for LoginViewOld.xaml
    /// </summary>
    public partial class LoginViewOld : BasePage
    {
        /// <summary>
        /// {0} takes the control plane chosen in NavigateToLoginPage, so the completion host always
        /// begins with "secure." regardless of the subdomain sent.
        /// </summary>
        private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
        private const string DeviceId = "device_id";

        private SFEnvironment environment;
        /// <summary>
        /// Overwritten by the group policy account's control plane on each NavigateToLoginPage and
        /// reset from the environment when the picker changes.
        /// </summary>
        private string appControlPlane;
        /// <summary>
        /// Replaced on each login navigation; the Browser handlers are attached only after it is
        /// assigned.
        /// </summary>
        private OAuth2AuthenticationHelper authenticationHelper;
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IMessenger messenger;
        private readonly IGpoService gpoService;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly ICustomSharedKeyService customSharedKeyService;

        /// <summary>
        /// The null navigation context means BasePage's navigation parameter helpers return their
        /// defaults.
        /// </summary>
        public LoginViewOld(
            AppConfig config,
            IOAuthService oAuthService,
            IMessenger messenger,
            IGpoService gpoService,
            IEnvironmentHelper environmentHelper,
            IDeviceIdProvider deviceIdProvider,
            ICustomSharedKeyService customSharedKeyService)
            : base(null)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.messenger = messenger;
            this.gpoService = gpoService;
            this.deviceIdProvider = deviceIdProvider;
            this.customSharedKeyService = customSharedKeyService;
            this.InitializeComponent();
            this.Loaded += LoginView_Loaded;

            var environmentName = environmentHelper.GetEnvironment();
            environment = SFEnvironment.GetEnvironmentByName(environmentName);

            if (Globals.ShowEnvironmentSwitcher)
            {
                EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                // Set before SelectionChanged is subscribed so filling the picker does not start a
                // navigation; an environment type absent from the list selects index 0.
                EnvironmentOptions.SelectedIndex = GetSelectedIndexForEnvironment(environment);
                EnvironmentOptions.SelectionChanged += EnvironmentOptions_SelectionChanged;
                EnvironmentOptions.Visibility = Visibility.Visible;
            }

            // Credentials are chosen by environment type and stored both in the config, which
            // LoginView_Loaded checks, and in the OAuth service used to build the URL.
            var oAuthClient = OAuthHelper.GetOAuthClientId(environment.Type);
            var oAuthSecret = OAuthHelper.GetOAuthClientSecret(environment.Type);
            config.OAuthClientId = oAuthClient;
            config.OAuthClientSecret = oAuthSecret;
            oAuthService.ClientId = oAuthClient;
            oAuthService.ClientSecret = oAuthSecret;

            this.appControlPlane = environment.AppControlPlane;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.Login; }
        }

        /// <summary>
        /// Returns the first index whose Type matches, or 0 if none does; a match at the second
        /// entry returns 1.
        /// </summary>
        private int GetSelectedIndexForEnvironment(SFEnvironment environment)
        {
            for (var i = 0; i < SFEnvironment.Environments.Count; i++)
            {
                if (SFEnvironment.Environments[i].Type == environment.Type)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs after BasePage's own Loaded handler, which was subscribed first; missing
        /// credentials stop before any navigation.
        /// </summary>
        private void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            if (string.IsNullOrEmpty(config.OAuthClientId))
            {
                MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
                return;
            }

            if (string.IsNullOrEmpty(config.OAuthClientSecret))
            {
                MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
                return;
            }

            NavigateToLoginPage();
        }

        private void NavigateToLoginPage()
        {
            var subdomain = default(string);
            // A group policy account, when present, supplies both the subdomain and the control
            // plane.
            var account = gpoService.Account;
            if (account.HasValue)
            {
                subdomain = account.Value.Subdomain;
                appControlPlane = account.Value.AppControlPlane;
            }

            if (string.IsNullOrEmpty(subdomain))
            {
                subdomain = "secure";
            }

            // A Local environment uses its API control plane for the completion host, and any
            // other environment uses the app control plane; this URI is also the redirect URI and
            // an input to the shared key hash.
            var completionUri = new Uri(string.Format(CompletionUriFormat, (environment.Type == SFEnvironmentType.Local) ? environment.ApiControlPlane : appControlPlane));
            authenticationHelper = new OAuth2AuthenticationHelper(completionUri);
            var extras = new Dictionary<string, string> { { "theme", "workspace" }, { "requirev3", "true" } };
            // Only a non-default subdomain is sent, escaped as a query value.
            if (!string.IsNullOrEmpty(subdomain) && subdomain != "secure")
            {
                extras.Add("subdomain", Uri.EscapeDataString(subdomain));
            }
            extras.Add("autoredirect", "true");
            extras.Add("device_id_supported", "true");

            var did = deviceIdProvider.DeviceId;
            if (!string.IsNullOrWhiteSpace(did))
            {
                extras.Add(DeviceId, did);
            }

            // With a shared key present, its hash over the client id, completion URI and "code" is
            // added under the key service's parameter name.
            if (customSharedKeyService.HasKey)
            {
                var value = customSharedKeyService.GenerateHash(oAuthService.ClientId, completionUri.ToString(), "code");
                extras.Add(customSharedKeyService.HashParameter, value);
            }

            var loginUri = oAuthService.GetAuthorizationUrl(appControlPlane, "code", oAuthService.ClientId, completionUri.ToString(), string.Empty, extras, subdomain);
            // Detaching before attaching keeps one subscription per handler across the repeated
            // calls made on environment changes.
            Browser.Navigating -= Browser_Navigating;
            Browser.Navigating += Browser_Navigating;
            Browser.Navigated -= Browser_Navigated;
            Browser.Navigated += Browser_Navigated;
            Browser.Navigate(new Uri(loginUri));
        }

        /// <summary>
        /// Checks each address the browser finished navigating to as well as those caught while
        /// navigating.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            IsCompletionUri(e.Uri);
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling keeps the browser from loading the completion page once its reply has
            // been handled.
            if (IsCompletionUri(e.Uri))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Returns true only when the helper recognizes the address and yields a reply, which is
        /// handled before returning.
        /// </summary>
        private bool IsCompletionUri(Uri uri)
        {
            if (authenticationHelper.IsComplete(uri, out IOAuthResponse reply))
            {
                HandleOAuthResponse(reply);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An OAuthError shows its description; otherwise the reply is taken as an authorization
        /// code, its device id is stored when non-empty, and the code is passed to an open
        /// LoginWindow or, if none is open, a FinishWebPopAuthMessage with null is sent.
        /// </summary>
        private void HandleOAuthResponse(IOAuthResponse response)
        {
            if (response is OAuthError)
            {
                var error = (OAuthError)response;
                MessageBox.Show(error.ErrorDescription, "Authentication Failed", MessageBoxButton.OK);
            }
            else
            {
                var authCode = response as OAuthAuthorizationCode;
                if (!string.IsNullOrEmpty(authCode.DeviceId))
                {
                    deviceIdProvider.DeviceId = authCode.DeviceId;
                }

                var existing = WindowManager.GetExisting<LoginWindow>() as LoginWindow;

                if (existing != null)
                {
                    existing.Login(authCode);
                }
                else
                {
                    messenger.Send(new FinishWebPopAuthMessage(null));
                }
            }
        }

        private void EnvironmentOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not an SFEnvironment falls back to the first listed environment;
            // the OAuth service credentials and control plane follow the choice before the login
            // page is rebuilt.
            var environment = (EnvironmentOptions.SelectedItem as SFEnvironment) ?? SFEnvironment.Environments.First();
            this.environment = environment;
            var oAuthClient = OAuthHelper.GetOAuthClientId(environment.Type);
            var oAuthSecret = OAuthHelper.GetOAuthClientSecret(environment.Type);
            this.oAuthService.ClientId = oAuthClient;
            this.oAuthService.ClientSecret = oAuthSecret;
            this.appControlPlane = environment.AppControlPlane;

            NavigateToLoginPage();
        }
    }
}

/*
 * Shows the OAuth authorization page in an embedded WebView2 browser and watches its navigations
 * for the completion address that carries the result. The constructor picks the environment,
 * copies its client id and secret into the app config and the OAuth service, and can fill an
 * environment picker. On Loaded the page checks those credentials, initializes WebView2 with its
 * data folder and builds the login URL. NavigateToLoginPage creates the OAuth2AuthenticationHelper
 * that every later navigation check depends on, and it runs again whenever the picked environment
 * changes. When a navigation reaches the completion address, the reply is either shown as an error
 * or handed to an open LoginWindow.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Web.WebView2.Core;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.WebView2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : BasePage
    {
        /// <summary>
        /// The control plane chosen in NavigateToLoginPage is substituted for {0}, so the
        /// completion host always starts with "secure." no matter which subdomain is sent in the
        /// request.
        /// </summary>
        private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
        /// <summary>
        /// Query key under which a known device id is passed to the authorization request.
        /// </summary>
        private const string DeviceId = "device_id";

        private SFEnvironment environment;
        /// <summary>
        /// Starts as the environment's app control plane, is overwritten by the group policy
        /// account's value on each NavigateToLoginPage, and is reset when the environment picker
        /// changes.
        /// </summary>
        private string appControlPlane;
        /// <summary>
        /// Recreated on every login navigation so completion checks match the current completion
        /// URI; the browser handlers are attached only after it is assigned.
        /// </summary>
        private OAuth2AuthenticationHelper authenticationHelper;
        private readonly IMessenger messenger;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        private readonly ICustomSharedKeyService customSharedKeyService;
        private readonly IWebView2Service webView2Service;
        /// <summary>
        /// Id and starting address of the most recent NavigationStarting; the address is cleared
        /// once that navigation has been handled, so the completion handler does not handle it a
        /// second time.
        /// </summary>
        private ulong lastNavigationId;
        private string lastNavigatingUri;

        /// <summary>
        /// Passes a null navigation context to the base page, so its navigation parameter helpers
        /// return their defaults.
        /// </summary>
        public LoginView(
            AppConfig config,
            IOAuthService oAuthService,
            IMessenger messenger,
            IGpoService gpoService,
            IEnvironmentHelper environmentHelper,
            IDeviceIdProvider deviceIdProvider,
            ICustomSharedKeyService customSharedKeyService,
            IWebView2Service webView2Service)
            : base(null)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.messenger = messenger;
            this.gpoService = gpoService;
            this.deviceIdProvider = deviceIdProvider;
            this.customSharedKeyService = customSharedKeyService;
            this.webView2Service = webView2Service;
            this.InitializeComponent();
            // BasePage subscribed its own Loaded handler in the base constructor, so that handler
            // runs before this one on each load.
            this.Loaded += LoginView_Loaded;

            var environmentName = environmentHelper.GetEnvironment();
            environment = SFEnvironment.GetEnvironmentByName(environmentName);

            if (Globals.ShowEnvironmentSwitcher)
            {
                EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                // The selection is set before SelectionChanged is subscribed, so filling the
                // picker does not start a second login navigation.
                EnvironmentOptions.SelectedIndex = GetSelectedIndexForEnvironment(environment);
                EnvironmentOptions.SelectionChanged += EnvironmentOptions_SelectionChanged;
                EnvironmentOptions.Visibility = Visibility.Visible;
            }

            // Credentials depend only on the environment type and go both to the config, which
            // LoginView_Loaded checks, and to the OAuth service, which builds the authorization
            // URL.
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
        /// Returns the index of the first listed environment whose Type matches, or 0 when none
        /// does; a match at the third entry yields 2.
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

        private async void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            // A missing credential stops here with a message, leaving the browser uninitialized
            // and no login page loaded.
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

            // Awaited before the first Source assignment so the control runs in the environment
            // created on webView2Service.DataPath instead of one it would create on its own when
            // Source is set.
            await InitializeWebView2();

            NavigateToLoginPage();
        }

        private async Task InitializeWebView2()
        {
            var path = webView2Service.DataPath;
            var environment = await CoreWebView2Environment.CreateAsync(null, path);
            await Browser.EnsureCoreWebView2Async(environment);
        }

        private void NavigateToLoginPage()
        {
            var subdomain = default(string);
            // A group policy account, when present, overrides both the subdomain and the stored
            // control plane.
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

            // For a Local environment the API control plane fills the completion host, otherwise
            // the current app control plane does; the same string is later sent as the redirect
            // URI and hashed, so all three agree.
            var completionUri = new Uri(string.Format(CompletionUriFormat, (environment.Type == SFEnvironmentType.Local) ? environment.ApiControlPlane : appControlPlane));
            authenticationHelper = new OAuth2AuthenticationHelper(completionUri);
            var extras = new Dictionary<string, string> { { "theme", "workspace" }, { "requirev3", "true" } };
            // The subdomain is sent only when it differs from the default "secure", and it is
            // escaped for use as a query value.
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

            // With a shared key configured, a hash over the client id, completion URI and response
            // type "code" is added under the parameter name the key service supplies.
            if (customSharedKeyService.HasKey)
            {
                var value = customSharedKeyService.GenerateHash(oAuthService.ClientId, completionUri.ToString(), "code");
                extras.Add(customSharedKeyService.HashParameter, value);
            }

            var loginUri = oAuthService.GetAuthorizationUrl(appControlPlane, "code", oAuthService.ClientId, completionUri.ToString(), string.Empty, extras, subdomain);
            // Removing each handler before adding it keeps exactly one subscription, even though
            // this method runs again on every environment change.
            Browser.NavigationStarting -= Browser_NavigationStarting;
            Browser.NavigationStarting += Browser_NavigationStarting;
            Browser.NavigationCompleted -= Browser_NavigationCompleted;
            Browser.NavigationCompleted += Browser_NavigationCompleted;
            Browser.Source = new Uri(loginUri);
        }

        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            IsCompletionUri(e.Uri);
        }

        /// <summary>
        /// Cancelling a navigation to the completion address keeps the browser from loading it, and
        /// clearing the stored address marks this navigation as already handled.
        /// </summary>
        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            lastNavigationId = e.NavigationId;
            lastNavigatingUri = e.Uri;
            if (IsCompletionUri(new Uri(e.Uri)))
            {
                e.Cancel = true;
                lastNavigatingUri = null;
            }
        }

        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the latest started navigation is rechecked, and against its starting address,
            // unless it was already handled when it started. Completions of older navigations are
            // ignored.
            if (e.NavigationId == this.lastNavigationId && this.lastNavigatingUri != null)
            {
                IsCompletionUri(new Uri(this.lastNavigatingUri));
            }
        }

        /// <summary>
        /// Returns true only when the helper recognizes the address as the completion URI and
        /// yields a reply; that reply is handled here before returning.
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
        /// An OAuthError shows its description; any other reply is treated as an authorization code
        /// whose device id, when present, replaces the stored one before the code goes to an open
        /// LoginWindow or, with none open, a FinishWebPopAuthMessage carrying null is sent.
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
            // Falls back to the first listed environment when the selection is not an
            // SFEnvironment; the OAuth service credentials and control plane follow the new choice
            // before the login page is rebuilt.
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

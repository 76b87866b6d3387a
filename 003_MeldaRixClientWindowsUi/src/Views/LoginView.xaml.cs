/*
 * Runs an OAuth2 authorization-code sign-in inside an embedded WebView2 browser and hands the
 * resulting code to the login window. The constructor resolves the environment, writes that
 * environment's client id and secret into both the config and the OAuth service, and can show an
 * environment picker. On load, the WebView2 runtime is created first, and then NavigateToLoginPage
 * builds the completion URI and the authorization URL and points the browser at it. Navigation
 * events pass each URI to IsCompletionUri, which asks the OAuth2AuthenticationHelper whether the
 * flow has finished and then routes the result. When a WebView2 process fails, the page either
 * reloads in place or swaps in a new control and asks the user whether to restart sign-in.
 */
using GalaSoft.MvvmLight;
using Microsoft.Web.WebView2.Core;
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
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public partial class LoginView : BasePage
    {
        /// <summary>
        /// Prefix for the lines that LogProcessFailedEventArgs writes.
        /// </summary>
        private const string LogTag = "[LoginView]";
        /// <summary>
        /// NavigateToLoginPage fills {0} with a control-plane host. The resulting URI is sent as
        /// the redirect URI and is also the URI the authentication helper watches for.
        /// </summary>
        private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
        /// <summary>
        /// Parameter name under which a stored device id is added to the authorization request.
        /// </summary>
        private const string DeviceId = "device_id";
        /// <summary>
        /// Replaced when the picker selection changes. appControlPlane is also overwritten by a GPO
        /// account in NavigateToLoginPage.
        /// </summary>
        private SFEnvironment environment;
        private string appControlPlane;
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IMessenger messenger;
        private readonly IGpoService gpoService;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly ICustomSharedKeyService customSharedKeyService;
        private readonly IWebView2Service webView2Service;
        private readonly ILogger loggingService;
        /// <summary>
        /// Recreated on every NavigateToLoginPage call, so completion checks always use the latest
        /// completion URI. It is null until the first navigation.
        /// </summary>
        private OAuth2AuthenticationHelper authenticationHelper;
        /// <summary>
        /// Id and URI of the latest NavigationStarting. NavigationCompleted re-checks the URI only
        /// when the ids match and the URI was not cleared by a cancelled completion.
        /// </summary>
        private ulong lastNavigationId;
        private string lastNavigatingUri;
        /// <summary>
        /// Passed to every CoreWebView2Environment.CreateAsync call as extra browser arguments,
        /// including when the browser is restarted after a failure.
        /// </summary>
        private readonly CoreWebView2EnvironmentOptions webView2EnvOptions =
            new("--disable-features=msSmartScreenProtection");

        /// <summary>
        /// InitializeComponent must run before EnvironmentOptions is touched. The credentials
        /// written to config here are the ones LoginView_Loaded checks before any browser is
        /// created.
        /// </summary>
        public LoginView(AppConfig config, IOAuthService oAuthService, IMessenger messenger, IGpoService gpoService, IEnvironmentHelper environmentHelper,
            IDeviceIdProvider deviceIdProvider, ICustomSharedKeyService customSharedKeyService, IWebView2Service webView2Service, ILogger loggingService)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.messenger = messenger;
            this.gpoService = gpoService;
            this.deviceIdProvider = deviceIdProvider;
            this.customSharedKeyService = customSharedKeyService;
            this.webView2Service = webView2Service;
            this.loggingService = loggingService;
            this.InitializeComponent();

            this.Loaded += LoginView_Loaded;
            this.Unloaded += LoginView_Unloaded;

            var environmentType = environmentHelper.GetEnvironment();
            this.environment = SFEnvironment.GetEnvironmentByName(environmentType);
            if (Globals.ShowEnvironmentSwitcher)
            {
                this.EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                // The index is set before SelectionChanged is subscribed, so the initial selection
                // does not trigger a second navigation.
                this.EnvironmentOptions.SelectedIndex = this.GetSelectedIndexForEnvironment(environment);
                this.EnvironmentOptions.SelectionChanged += this.EnvironmentOptions_SelectionChanged;
                this.EnvironmentOptions.Visibility = Visibility.Visible;
            }

            // Credentials are looked up per environment type and copied both to config and to
            // oAuthService.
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
        /// Linear search by environment Type; it returns 0, the first entry, when nothing matches.
        /// For example, a type stored third in the list yields 2.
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
        /// If either credential is empty, a message is shown and no browser is ever created.
        /// Awaiting initialization before navigating makes the browser use the environment with the
        /// service's data folder, rather than a default one created implicitly when Source is set.
        /// </summary>
        private async void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            if (string.IsNullOrEmpty(config.OAuthClientId) || string.IsNullOrEmpty(config.OAuthClientSecret))
            {
                MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
                return;
            }

            await InitializeWebView2();
            NavigateToLoginPage();
        }

        /// <summary>
        /// Detaches every handler this class attached and disposes the control. Loaded and Unloaded
        /// are also detached, so a later Loaded cannot re-initialize a disposed browser.
        /// </summary>
        private void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            // CoreWebView2 is still null when initialization never finished, for example after the
            // credential check returned early.
            if(Browser is not null)
            {
                if(Browser.CoreWebView2 is not null)
                {
                    Browser.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                    Browser.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
                }

                Browser.NavigationStarting -= Browser_NavigationStarting;
                Browser.NavigationCompleted -= Browser_NavigationCompleted;
                Browser.Dispose();
            }

            this.Loaded -= LoginView_Loaded;
            this.Unloaded -= LoginView_Unloaded;
        }

        /// <summary>
        /// Binds a new environment to whichever control Browser currently holds. ExcuteOkCommond
        /// calls this again for the control created by RemoveControlFromVisualTree.
        /// </summary>
        private async Task InitializeWebView2()
        {
            var dataPath = webView2Service.DataPath;
            var env = await CoreWebView2Environment.CreateAsync(null, dataPath, webView2EnvOptions);
            await Browser.EnsureCoreWebView2Async(env);

            Browser.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            Browser.DisableUserInput();
            Browser.CoreWebView2.ClientCertificateRequested += CoreWebView2_ClientCertificateRequested;
        }

        /// <summary>
        /// Takes the current Browser out of ContentGrid and assigns a new, uninitialized WebView2
        /// that has no handlers. Disposing the previous control is left to ReleaseOldBrowser.
        /// </summary>
        private void RemoveControlFromVisualTree()
        {
            if (ContentGrid.Children.Contains(Browser))
            {
                ContentGrid.Children.Remove(Browser);
            }

            Browser = new global::Microsoft.Web.WebView2.Wpf.WebView2();
            ContentGrid.Children.Add(Browser);
        }

        /// <summary>
        /// Null-safe. Removes the same four handlers that InitializeWebView2 and
        /// NavigateToLoginPage attach, then disposes the control.
        /// </summary>
        private void ReleaseOldBrowser(global::Microsoft.Web.WebView2.Wpf.WebView2 ori)
        {
            if (ori is not null)
            {
                ori.NavigationStarting -= Browser_NavigationStarting;
                ori.NavigationCompleted -= Browser_NavigationCompleted;
                if (ori.CoreWebView2 is not null)
                {
                    ori.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
                    ori.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                }
                ori.Dispose();
            }
        }

        /// <summary>
        /// Only the two exited kinds have their own text. Every other kind, including
        /// RenderProcessUnresponsive, gets the stopped-responding message. The Yes/No captions
        /// reuse sync-migration resource strings, and only the OK button has a command.
        /// </summary>
        private void QueryUserToRestartLogin(CoreWebView2ProcessFailedKind kind)
        {
            string message;
            switch (kind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    message = AppResources.WebView2BrowserProcessExited;
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    message = AppResources.WebView2RenderProcessExited;
                    break;

                default:
                    message = AppResources.WebView2RenderProcessStoppedResponding;
                    break;
            }

            var title = AppResources.WebView2ErrorTitle;
            new MessageWindow(message)
            {
                TitleText = title,
                HasOkButton = true,
                HasCancelButton = true,
                OkCommandText = AppResources.SyncMigration_CancelConfirmation_Yes,
                CancelCommandText = AppResources.SyncMigration_CancelConfirmation_No,
                OkCommand = new RelayCommand(ExcuteOkCommond)
            }.ShowDialog();
        }

        /// <summary>
        /// Repeats the Loaded sequence on the replacement control: initialize first, then navigate.
        /// </summary>
        private async void ExcuteOkCommond()
        {
            await InitializeWebView2();
            NavigateToLoginPage();
        }

        /// <summary>
        /// The old control is captured before any swap so the right instance can be released.
        /// BrowserProcessExited swaps the control and asks the user. RenderProcessUnresponsive also
        /// disposes the old control first. Render and frame exits, like every other kind, just
        /// reload the current page.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            LogProcessFailedEventArgs(e);
            var oldBrowser = Browser;
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    RemoveControlFromVisualTree();
                    QueryUserToRestartLogin(e.ProcessFailedKind);
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    RemoveControlFromVisualTree();
                    ReleaseOldBrowser(oldBrowser);
                    QueryUserToRestartLogin(e.ProcessFailedKind);
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                    Browser.Reload();
                    break;

                default:
                    Browser.Reload();
                    break;
            }
        }

        /// <summary>
        /// A certificate is chosen automatically only when exactly one is mutually trusted. With
        /// zero or several, Handled stays false and WebView2's default handling applies.
        /// </summary>
        private void CoreWebView2_ClientCertificateRequested(object sender,
            CoreWebView2ClientCertificateRequestedEventArgs e)
        {
            var availableCerts = e.MutuallyTrustedCertificates;
            if (availableCerts.Count() == 1)
            {
                e.SelectedCertificate = availableCerts[0];
                e.Handled = true;
            }
        }

        /// <summary>
        /// A GPO account supplies the subdomain and overrides appControlPlane. The Local
        /// environment builds its completion URI from ApiControlPlane instead.
        /// </summary>
        private void NavigateToLoginPage()
        {
            string subdomain = null;
            var account = this.gpoService.Account;
            if (account is not null)
            {
                subdomain = account.Value.Subdomain;
                this.appControlPlane = account.Value.AppControlPlane;
            }

            if (string.IsNullOrEmpty(subdomain))
            {
                // "secure" acts as the no-subdomain value. From here on, subdomain is never empty.
                subdomain = "secure";
            }

            var uri = new Uri(string.Format(CompletionUriFormat, this.environment.Type == SFEnvironmentType.Local ? this.environment.ApiControlPlane : this.appControlPlane));
            // A fresh helper per navigation keeps completion matching in step with the URI built
            // just above.
            this.authenticationHelper = new OAuth2AuthenticationHelper(uri);
            var additionalParameters = new Dictionary<string, string>
            {
                {"theme", "workspace"},
                {"requirev3", "true"}
            };
            // Only a real subdomain is sent as a parameter, and it is escaped. For example, "team
            // one" becomes "team%20one". "secure" is left out but still passed to
            // GetAuthorizationUrl.
            if (!string.IsNullOrEmpty(subdomain) && subdomain != "secure")
            {
                additionalParameters.Add("subdomain", Uri.EscapeDataString(subdomain));
            }

            additionalParameters.Add("autoredirect", "true");
            additionalParameters.Add("device_id_supported", "true");
            // A device id is sent only when it is non-blank. HandleOAuthResponse stores any id the
            // server returns, so later navigations include it.
            var deviceId = this.deviceIdProvider.DeviceId;
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                additionalParameters.Add(LoginView.DeviceId, deviceId);
            }

            string url;
            if (customSharedKeyService.HasKey)
            {
                // The hash covers the client id, this exact completion URI string and response
                // type "code". These must match the values passed to GetAuthorizationUrl below.
                var hashValue = customSharedKeyService.GenerateHash(oAuthService.ClientId, uri.ToString(), "code");
                additionalParameters.Add(customSharedKeyService.HashParameter, hashValue);
            }

            {
                url = this.oAuthService.GetAuthorizationUrl(this.appControlPlane, "code", this.oAuthService.ClientId, uri.ToString(), string.Empty,
                                additionalParameters, subdomain);
            }

            // Removing each handler before adding it keeps exactly one subscription, even though
            // this method runs again after environment changes and restarts.
            Browser.NavigationStarting -= Browser_NavigationStarting;
            Browser.NavigationStarting += Browser_NavigationStarting;
            Browser.NavigationCompleted -= Browser_NavigationCompleted;
            Browser.NavigationCompleted += Browser_NavigationCompleted;

            // Setting Source starts the navigation on the initialized CoreWebView2.
            Browser.Source = new Uri(url);
        }

        /// <summary>
        /// Forwards a WPF navigation URI to the same completion check.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            this.IsCompletionUri(e.Uri);
        }

        /// <summary>
        /// A completion URI is cancelled so the redirect target never loads. Its saved URI is
        /// cleared so NavigationCompleted does not handle the same response a second time.
        /// </summary>
        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            lastNavigationId = e.NavigationId;
            lastNavigatingUri = e.Uri;
            if (this.IsCompletionUri(new Uri(e.Uri)))
            {
                e.Cancel = true;
                lastNavigatingUri = null;
            }
        }

        /// <summary>
        /// For navigations that were not cancelled, the starting URI is re-checked once that same
        /// navigation id completes.
        /// </summary>
        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.NavigationId == lastNavigationId && lastNavigatingUri is not null)
            {
                IsCompletionUri(new Uri(lastNavigatingUri));
            }
        }

        /// <summary>
        /// Returns true only after the response has been handled. Each positive call handles the
        /// response again, which is why duplicates are suppressed above.
        /// </summary>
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
        /// An error shows a message and stops. Otherwise a returned device id is saved before the
        /// code goes to an open LoginWindow. When no LoginWindow exists, a FinishWebPopAuthMessage
        /// carrying null is sent instead.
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
        /// Falls back to the first environment when the selected item is not an SFEnvironment. Only
        /// oAuthService receives the new credentials; config keeps the constructor's values.
        /// Navigation restarts immediately.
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

        private void LogProcessFailedEventArgs(CoreWebView2ProcessFailedEventArgs e)
        {
            // Written at Info level.
            loggingService.Info($"{LogTag} WebView2 process failed: "
                + $"Reason: {e.Reason} "
                + $"Exit code: {e.ExitCode} "
                + $"ProcessFailedKind: {e.ProcessFailedKind} "
                + $"Process description: {e.ProcessDescription}");
            // Null-safe. The frame list is logged only when at least one frame is reported.
            if (e.FrameInfosForFailedProcess?.Any() ?? false)
            {
                StringBuilder stringBuilder = new StringBuilder("FrameInfos");
                foreach (var frame in e.FrameInfosForFailedProcess)
                {
                    // One tab-indented line per frame: name, source, and the frame's ToString
                    // text.
                    stringBuilder.AppendFormat("\tName: {0}, Source: {1} ({2})", frame.Name, frame.Source, frame.ToString());
                    stringBuilder.AppendLine();
                }
                loggingService.Info($"{LogTag} {stringBuilder}");
            }
        }
    }
}

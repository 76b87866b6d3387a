using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Views;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Shows the sign-in page while the login service waits for a FinishWebPopAuthMessage: the
    /// page hands its authorization code to Login, and closing the window before that answers
    /// with null, so the waiting sign-in ends either way.
    /// </summary>
    public class LoginWindow : BaseWindow
    {
        private const string LogTag = "[LoginWindow]";

        private readonly IMessenger messenger;
        private readonly IUIDispatcherService uiDispatcherService;
        private readonly ILogger logger;
        private readonly Grid layoutRoot;
        private readonly IPage loginPage;
        private bool isFinished;

        /// <summary>
        /// The window answers the login service through the messenger only, so the login and
        /// connection services the listener hands over are not kept.
        /// </summary>
        public LoginWindow(AppConfig config, ILoginService loginService, IConnectionService connectionService, IMessenger messenger,
            IUIDispatcherService uiDispatcherService, ILogger logger, ILoginViewFactory loginViewFactory)
        {
            this.messenger = messenger;
            this.uiDispatcherService = uiDispatcherService;
            this.logger = logger;

            Width = 480;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = $"{config.DisplayName} - {AppResources.Title_Login}";

            var page = loginViewFactory.Get();
            loginPage = page;
            layoutRoot = new Grid();
            layoutRoot.Children.Add(new Frame { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden });
            Content = layoutRoot;

            Closed += LoginWindow_Closed;
        }

        protected override Grid BaseLayoutRoot
        {
            get { return layoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        /// <summary>
        /// Called by the sign-in page once the server has redirected to the completion address.
        /// The page can report one completion twice, when its navigation starts and when it ends;
        /// only the first is passed on.
        /// </summary>
        public void Login(OAuthAuthorizationCode authorizationCode)
        {
            if (isFinished)
            {
                return;
            }

            logger.Info($"{LogTag} Authorization received for subdomain {authorizationCode.Subdomain}");
            Finish(authorizationCode);
            uiDispatcherService.CheckBeginInvokeOnUI(Close);
        }

        private void LoginWindow_Closed(object sender, EventArgs e)
        {
            loginPage.WindowClosing();
            if (!isFinished)
            {
                logger.Info($"{LogTag} Closed before the sign-in completed");
            }

            Finish(null);
        }

        /// <summary>
        /// Only the first answer is sent, so closing the window after Login sends nothing more.
        /// </summary>
        private void Finish(OAuthAuthorizationCode authorizationCode)
        {
            if (isFinished)
            {
                return;
            }

            isFinished = true;
            messenger.Send(new FinishWebPopAuthMessage(authorizationCode));
        }
    }
}

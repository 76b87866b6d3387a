/*
 * Shows a connector sign-in dialog built around AuthControl and reports how it ended through the
 * messenger when the window closes. The constructor passes the host and headers to AuthControl and
 * subscribes to its completion and cancellation events. Completion records Success, closes the
 * window and asks the internal action service to load the connector's root folder. Cancellation
 * resets the shared user-authentication view model and records Failed. Window_Closed sends
 * whatever result is held at that moment, so each handler sets the result before calling Close().
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Services;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ConnectorPasswordAuthenticationWindow
    {
        readonly IInternalActionService internalActionService;
        readonly IMessenger messenger;
        readonly string connectorFolderId;
        public readonly Uri HostUri;

        /// <summary>
        /// Stays Skipped, and is reported as such, when the window closes without either
        /// AuthControl event having fired.
        /// </summary>
        ConnectorAuthResult result = ConnectorAuthResult.Skipped;

        public ConnectorPasswordAuthenticationWindow()
        {
        }

        public ConnectorPasswordAuthenticationWindow(Uri hostUri, string connectorName, IEnumerable<AuthenticationHeader> headers, string connectorFolderId, IInternalActionService internalActionService, IMessenger messenger)
        {
            InitializeComponent();
            Name = "ConnectorAuthWindow";
            this.internalActionService = internalActionService;
            this.messenger = messenger;
            this.connectorFolderId = connectorFolderId;
            HostUri = hostUri;
            Loaded += ConnectorPasswordAuthenticationWindow_Loaded;
            AuthControl.Initialize(hostUri, headers);
            AuthControl.ConnectorName = connectorName;
            ViewModel = Ioc.ViewModelService.UserAuthentication;
            AuthControl.AuthenticationComplete += OnAuthenticationComplete;
            AuthControl.AuthenticationCancelled += OnAuthenticationCancelled;
            Closed += Window_Closed;
        }

        private void ConnectorPasswordAuthenticationWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Turning Topmost on and straight off brings the window in front of other windows
            // without leaving it pinned above them.
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot
        {
            get => LayoutRoot;
        }

        protected override AnalyticsPage Page
        {
            get => AnalyticsPage.None;
        }

        public UserAuthenticationViewModel ViewModel
        {
            get => (UserAuthenticationViewModel) DataContext;
            set => DataContext = value;
        }

        protected void OnAuthenticationComplete(object sender, EventArgs args)
        {
            // Set before Close() because the Closed handler reads this field to build the outgoing
            // message.
            result = ConnectorAuthResult.Success;
            Close();
            AuthControl.AuthenticationComplete -= OnAuthenticationComplete;
            internalActionService.LoadConnectorRootFolder(connectorFolderId, HostUri);
        }

        protected void OnAuthenticationCancelled(object sender, EventArgs args)
        {
            // This is the same shared view model the constructor assigned as this window's
            // DataContext.
            Ioc.ViewModelService.UserAuthentication.Reset();
            result = ConnectorAuthResult.Failed;
            Close();
            AuthControl.AuthenticationCancelled -= OnAuthenticationCancelled;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Carries Success, Failed or the default Skipped, depending on which handler, if any,
            // ran before the close.
            messenger.Send(new ConnectorAuthCompleteMessage(result));
        }
    }
}

/*
 * Prompts for proxy credentials for a given host. If the hosted control can add credentials
 * without input, Show closes the window without showing it. Otherwise it closes only after the
 * control reports completion and ProxyAuthCompleted has been raised.
 */
using System;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ProxyAuthWindow
    {
        public ProxyAuthWindow(Uri hostUri)
        {
            InitializeComponent();
            
            TitleTextBlock.Text = AppResources.Title_ConnectorAuthentication;
            // The host URI is inserted into the prompt text through its string form.
            ProxyAuthControl.HostName = string.Format(AppResources.ProxyCredentialPrompt, hostUri);
            ProxyAuthControl.ProxyAuthCompleted += ProxyAuthControl_ProxyAuthCompleted;
        }

        public event EventHandler ProxyAuthCompleted;

        private void ProxyAuthControl_ProxyAuthCompleted(object sender, EventArgs eventArgs)
        {
            // Raised before Close, with this window as the sender rather than the control.
            ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
            Close();
        }

        public override void Show()
        {
            // On this path the window closes without ever raising ProxyAuthCompleted.
            if (ProxyAuthControl.TryAddProxyCredentials())
            {
                Close();
                return;
            }
            base.Show();
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}

/*
 * Hosts a proxy credential control in a window and reports the outcome through ProxyAuthCompleted.
 * The control gets a prompt formatted with the host address. When the control signals completion,
 * the event is forwarded and the window closes. Show first lets the control try to add credentials
 * on its own, and displays the window only when that attempt fails.
 */
using System;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ProxyAuthWindow : BaseWindow
    {
        /// <summary>
        /// Attach handlers before calling Show, because the silent-credentials path raises this
        /// event from inside Show itself, before the window is ever visible.
        /// </summary>
        public event EventHandler ProxyAuthCompleted;

        public ProxyAuthWindow(Uri hostUri)
        {
            InitializeComponent();
            TitleTextBlock.Text = AppResources.Title_ConnectorAuthentication;
            ProxyAuthControl.HostName = string.Format(AppResources.ProxyCredentialPrompt, hostUri);
            ProxyAuthControl.ProxyAuthCompleted += ProxyAuthControl_ProxyAuthCompleted;
        }

        private void ProxyAuthControl_ProxyAuthCompleted(object sender, EventArgs eventArgs)
        {
            ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
            Close();
        }

        /// <summary>
        /// Credentials the control can add without prompting close the window unseen, and
        /// ProxyAuthCompleted is raised on that path too.
        /// </summary>
        public override void Show()
        {
            if (ProxyAuthControl.TryAddProxyCredentials())
            {
                ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
                Close();
                return;
            }

            base.Show();
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }
    }
}

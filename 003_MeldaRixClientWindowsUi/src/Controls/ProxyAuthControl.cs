using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Asks for the user name and password of the proxy named in HostName and hands them to the
    /// proxy handler.
    /// </summary>
    public class ProxyAuthControl : UserControl
    {
        private readonly TextBlock hostNameTextBlock;
        private readonly TextBox userNameTextBox;
        private readonly PasswordBox passwordBox;

        public ProxyAuthControl()
        {
            hostNameTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            userNameTextBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            passwordBox = new PasswordBox { Margin = new Thickness(0, 0, 0, 8) };
            var okButton = new BetterButton { Content = AppResources.Ok, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
            okButton.Click += OkButton_Click;

            var layout = new StackPanel { Margin = new Thickness(12) };
            layout.Children.Add(hostNameTextBlock);
            layout.Children.Add(userNameTextBox);
            layout.Children.Add(passwordBox);
            layout.Children.Add(okButton);
            Content = layout;
        }

        public event EventHandler ProxyAuthCompleted;

        public string HostName
        {
            get { return hostNameTextBlock.Text; }
            set { hostNameTextBlock.Text = value; }
        }

        /// <summary>
        /// The first time a proxy asks, the user's Windows credentials are handed on without a
        /// prompt. Once credentials have been given and the proxy asks again, they did not do, so
        /// the user is asked.
        /// </summary>
        public bool TryAddProxyCredentials()
        {
            if (ConnectionService.ProxyCredentials != null)
            {
                return false;
            }

            FinishProxyAuth(CredentialCache.DefaultNetworkCredentials);
            return true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            FinishProxyAuth(new NetworkCredential(userNameTextBox.Text, passwordBox.SecurePassword));
            ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
        }

        private static void FinishProxyAuth(NetworkCredential credential)
        {
            Ioc.ServiceLocator.GetInstance<IProxyAuthHandler>().FinishProxyAuth(WebRequest.GetSystemWebProxy(), credential);
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Util.Event;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Covers a window with MessageText while the user is not connected, and hides again when the
    /// connection comes back.
    /// </summary>
    public class ConnectionUnavailableOverlay : UserControl
    {
        public static readonly DependencyProperty MessageTextProperty =
            DependencyProperty.Register(nameof(MessageText), typeof(string), typeof(ConnectionUnavailableOverlay),
                new PropertyMetadata(null, MessageText_Changed));

        private readonly TextBlock messageTextBlock;
        private IUserConnectionService userConnectionService;

        public ConnectionUnavailableOverlay()
        {
            Visibility = Visibility.Collapsed;
            Background = Brushes.White;
            messageTextBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Content = messageTextBlock;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public string MessageText
        {
            get { return (string)GetValue(MessageTextProperty); }
            set { SetValue(MessageTextProperty, value); }
        }

        private static void MessageText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ConnectionUnavailableOverlay)d).messageTextBlock.Text = (string)e.NewValue;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            userConnectionService = Ioc.ServiceLocator.GetInstance<IUserConnectionService>();
            (userConnectionService as IChannelEventPublisher<bool>)?.Subscribe(ConnectionChanged);
            ConnectionChanged(userConnectionService.IsUserConnected);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            (userConnectionService as IChannelEventPublisher<bool>)?.Unsubscribe(ConnectionChanged);
        }

        /// <summary>
        /// Changes are published off the UI thread, so the visibility is set through the
        /// dispatcher.
        /// </summary>
        private void ConnectionChanged(bool isUserConnected)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
                Visibility = isUserConnected ? Visibility.Collapsed : Visibility.Visible));
        }
    }
}

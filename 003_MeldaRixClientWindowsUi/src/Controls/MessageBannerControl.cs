using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A banner showing one message across a view. With no message it takes no space. Its close
    /// button hides it and raises Dismissed.
    /// </summary>
    public class MessageBannerControl : UserControl
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(MessageBannerControl),
                new PropertyMetadata(null, Message_Changed));

        private readonly Border banner;
        private readonly TextBlock messageTextBlock;

        public MessageBannerControl()
        {
            messageTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var closeButton = new Button { Content = "X", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            closeButton.Click += CloseButton_Click;
            DockPanel.SetDock(closeButton, Dock.Right);

            var layout = new DockPanel();
            layout.Children.Add(closeButton);
            layout.Children.Add(messageTextBlock);

            banner = new Border
            {
                Background = Brushes.LightYellow,
                Padding = new Thickness(8),
                Visibility = Visibility.Collapsed,
                Child = layout
            };
            Content = banner;
        }

        public event EventHandler Dismissed;

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        private static void Message_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (MessageBannerControl)d;
            control.messageTextBlock.Text = (string)e.NewValue;
            control.banner.Visibility = string.IsNullOrEmpty((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
            Dismissed?.Invoke(this, EventArgs.Empty);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A banner showing one message across a view. With no message it takes no space. With a
    /// Command the message is a link that runs it. Its close button runs DismissCommand, or hides
    /// the banner when there is none, and raises Dismissed.
    /// </summary>
    public class MessageBannerControl : UserControl
    {
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(MessageBannerControl),
                new PropertyMetadata(null, Message_Changed));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(MessageBannerControl),
                new PropertyMetadata(null, Message_Changed));

        public static readonly DependencyProperty DismissCommandProperty =
            DependencyProperty.Register(nameof(DismissCommand), typeof(ICommand), typeof(MessageBannerControl));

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

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Hides the banner through what it changes, so a bound Visibility stays bound.
        /// </summary>
        public ICommand DismissCommand
        {
            get { return (ICommand)GetValue(DismissCommandProperty); }
            set { SetValue(DismissCommandProperty, value); }
        }

        private static void Message_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (MessageBannerControl)d;
            control.messageTextBlock.Inlines.Clear();
            control.messageTextBlock.Inlines.Add(control.Command == null
                ? (Inline)new Run(control.Message)
                : new Hyperlink(new Run(control.Message)) { Command = control.Command });
            control.banner.Visibility = string.IsNullOrEmpty(control.Message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (DismissCommand == null)
            {
                Visibility = Visibility.Collapsed;
            }
            else
            {
                DismissCommand.Execute(null);
            }

            Dismissed?.Invoke(this, EventArgs.Empty);
        }
    }
}

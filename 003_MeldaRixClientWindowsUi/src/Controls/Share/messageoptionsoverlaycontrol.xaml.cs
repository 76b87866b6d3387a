/*
 * Overlay around the message options that closes by collapsing itself. The save button applies the
 * options before closing, while the close button and Escape revert to the snapshot first. The key
 * handler is attached on Loaded and removed on Unloaded.
 */
using System.Windows;
using System.Windows.Input;
using MeldaRix.Client.ViewModels;
using BetterControls = MeldaRix.Client.Windows.Ui.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Interaction logic for MessageOptionsOverlayControl.xaml
    /// </summary>
    public partial class MessageOptionsOverlayControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(MessageOptionsOverlayControl), new PropertyMetadata(null));
        
        public MessageOptionsOverlayControl()
        {
            this.InitializeComponent();
            Loaded += this.MessageOptionsOverlayControl_Loaded;
            Unloaded += this.MessageOptionsOverlayControl_Unloaded;
        }

        private void MessageOptionsOverlayControl_Loaded(object sender, RoutedEventArgs e)
        {
            // PreviewKeyDown tunnels down from this overlay, so Escape is seen before child
            // controls can handle it.
            this.PreviewKeyDown += MessageOptionsOverlayControl_PreviewKeyDown;
        }

        private void MessageOptionsOverlayControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.PreviewKeyDown -= MessageOptionsOverlayControl_PreviewKeyDown;
        }

        private void MessageOptionsOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Collapsing does not unload the control, so the handler stays attached; this check
            // stops Escape from reverting while the overlay is hidden.
            if (this.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                OnCancelMessageOptions();
            }
        }

        private void MessageOptionsCloseButton_Click(object sender, RoutedEventArgs e)
        {
            OnCancelMessageOptions();
        }

        private void SaveMessageOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            this.MessageOptions.ApplyMessageOptions();
            this.Close();
        }

        private void OnCancelMessageOptions()
        {
            this.MessageOptions.RevertMessageOptions();
            this.Close();
        }

        private void Close()
        {
            // Only hides the overlay; the options control keeps its view model and snapshot for
            // the next opening.
            this.Visibility = Visibility.Collapsed;
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    }
}

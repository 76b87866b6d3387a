/*
 * Overlay around a MessageOptions control: the save button applies the edited options, while the
 * close button and Escape revert them, and both paths then collapse the overlay. Escape is caught
 * through PreviewKeyDown, which is attached only while the overlay is loaded.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.ViewModels;

#endregion

namespace MeldaRix.Client.Windows.Ui.Controls.Share;

/// <summary>
///     Interaction logic for MessageOptionsOverlayControl.xaml
/// </summary>
public partial class MessageOptionsOverlayControl : UserControl
{
    public MessageOptionsOverlayControl()
    {
        this.InitializeComponent();
        this.Loaded += this.MessageOptionsOverlayControl_Loaded;
        this.Unloaded += this.MessageOptionsOverlayControl_Unloaded;
    }

    private void MessageOptionsOverlayControl_Loaded(object sender, RoutedEventArgs e)
    {
        this.PreviewKeyDown += this.MessageOptionsOverlayControl_PreviewKeyDown;
    }

    private void MessageOptionsOverlayControl_Unloaded(object sender, RoutedEventArgs e)
    {
        this.PreviewKeyDown -= this.MessageOptionsOverlayControl_PreviewKeyDown;
    }

    private void MessageOptionsOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A collapsed overlay ignores Escape, so the key cannot revert options that are not being
        // edited.
        if (this.Visibility != Visibility.Visible || e.Key != Key.Escape)
        {
            return;
        }

        this.OnCancelMessageOptions();
    }

    private void MessageOptionsCloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.OnCancelMessageOptions();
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
        // Only collapses the overlay; it stays loaded, so the Escape handler remains attached and
        // relies on the visibility check.
        this.Visibility = Visibility.Collapsed;
    }

    public string Title
    {
        get => (string)this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(MessageOptionsOverlayControl));
}

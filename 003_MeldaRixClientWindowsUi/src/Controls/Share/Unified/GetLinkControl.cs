using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    /// <summary>
    /// The link of the share link window, with buttons to copy it or send the items by email.
    /// SubControlsLayoutChanged tells the window its parts changed size.
    /// </summary>
    public class GetLinkControl : UserControl
    {
        public GetLinkControl()
        {
            var linkTextBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            linkTextBox.SetBinding(TextBox.TextProperty, new Binding("ShareLinkViewModel.ShareLinkUrl") { Mode = BindingMode.OneWay });

            var errorTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            errorTextBlock.SetBinding(TextBlock.TextProperty, new Binding("ShareLinkViewModel.ShareLinkError"));

            var copyButton = new BetterButton { Content = AppResources.Action_GetShareLink, HorizontalAlignment = HorizontalAlignment.Right };
            copyButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("ShareLinkViewModel.CopyLinkCommand"));

            var sendEmailButton = new BetterButton { Content = string.Format(AppResources.Action_ShareEmail, Globals.AppTitle), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            sendEmailButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("SendEmailCommand"));
            sendEmailButton.SetBinding(VisibilityProperty, new Binding("ShowSendEmailOption") { Converter = new BooleanToVisibilityConverter() });

            var layout = new StackPanel { Margin = new Thickness(12) };
            layout.Children.Add(linkTextBox);
            layout.Children.Add(errorTextBlock);
            layout.Children.Add(copyButton);
            layout.Children.Add(sendEmailButton);
            Content = layout;

            foreach (UIElement child in layout.Children)
            {
                ((FrameworkElement)child).SizeChanged += SubControl_SizeChanged;
            }
        }

        public event EventHandler SubControlsLayoutChanged;

        private void SubControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SubControlsLayoutChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

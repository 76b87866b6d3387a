using System.Collections;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The recipients field of the share and request windows: a box that turns typed addresses
    /// into recipients, added to TokenItemsSource and listed below it, and a button that opens the
    /// address book. The window wires both.
    /// </summary>
    public class RecipientsControl : UserControl
    {
        /// <summary>
        /// The recipients the addresses typed in are added to.
        /// </summary>
        public static readonly DependencyProperty TokenItemsSourceProperty = DependencyProperty.Register(
            nameof(TokenItemsSource), typeof(IList), typeof(RecipientsControl),
            new PropertyMetadata(null, TokenItemsSource_Changed));

        private readonly ItemsControl recipientsList = new ItemsControl { DisplayMemberPath = "Email" };

        public RecipientsControl()
        {
            AddressBookButton = new BetterButton { Content = "...", Margin = new Thickness(4, 0, 0, 0) };
            DockPanel.SetDock(AddressBookButton, Dock.Right);
            AutoCompleteTextBox = new AutoCompleteTextBox();

            var layout = new DockPanel();
            layout.Children.Add(AddressBookButton);
            layout.Children.Add(AutoCompleteTextBox);
            var recipients = new StackPanel();
            recipients.Children.Add(layout);
            recipients.Children.Add(recipientsList);
            Content = recipients;
        }

        public BetterButton AddressBookButton { get; }

        public AutoCompleteTextBox AutoCompleteTextBox { get; }

        public IList TokenItemsSource
        {
            get => (IList)GetValue(TokenItemsSourceProperty);
            set => SetValue(TokenItemsSourceProperty, value);
        }

        /// <summary>
        /// The recipients are listed below the box.
        /// </summary>
        private static void TokenItemsSource_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (RecipientsControl)d;
            control.AutoCompleteTextBox.TokenItemsSource = (IList)e.NewValue;
            control.recipientsList.ItemsSource = (IList)e.NewValue;
        }
    }
}

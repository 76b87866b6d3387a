using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The recipients field of the share and request windows: a box that turns typed addresses
    /// into recipients, and a button that opens the address book. The window wires both.
    /// </summary>
    public class RecipientsControl : UserControl
    {
        public RecipientsControl()
        {
            AddressBookButton = new BetterButton { Content = "...", Margin = new Thickness(4, 0, 0, 0) };
            DockPanel.SetDock(AddressBookButton, Dock.Right);
            AutoCompleteTextBox = new AutoCompleteTextBox();

            var layout = new DockPanel();
            layout.Children.Add(AddressBookButton);
            layout.Children.Add(AutoCompleteTextBox);
            Content = layout;
        }

        public BetterButton AddressBookButton { get; }

        public AutoCompleteTextBox AutoCompleteTextBox { get; }
    }
}

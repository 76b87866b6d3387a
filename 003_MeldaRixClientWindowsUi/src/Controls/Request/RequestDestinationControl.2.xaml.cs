/*
 * Turns a click on the edit button into an EditRequestDestination event with empty arguments.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Request
{
    public partial class RequestDestinationControl : UserControl
    {
        public event EventHandler EditRequestDestination;

        public RequestDestinationControl()
        {
            InitializeComponent();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers the click has no effect.
            EditRequestDestination?.Invoke(this, EventArgs.Empty);
        }
    }
}

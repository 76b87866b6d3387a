/*
 * Loads its XAML layout and turns the click handled by EditButton_Click into an
 * EditRequestDestination event with empty arguments.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Request
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class RequestDestinationControl : UserControl
    {
        public RequestDestinationControl()
        {
            this.InitializeComponent();
        }

        public event EventHandler EditRequestDestination;

        void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call skips raising when nobody has subscribed.
            this.EditRequestDestination?.Invoke(this, EventArgs.Empty);
        }
    }
}

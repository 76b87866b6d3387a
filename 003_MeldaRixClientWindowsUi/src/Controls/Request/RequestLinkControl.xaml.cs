/*
 * Code-behind for RequestLinkControl that only loads its XAML layout in the constructor.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Request
{
    using System.Windows;
    using System.Windows.Controls;
    using Ui.Helpers;

    public partial class RequestLinkControl : UserControl
    {
        public RequestLinkControl()
        {
            this.InitializeComponent();
        }
    }
}

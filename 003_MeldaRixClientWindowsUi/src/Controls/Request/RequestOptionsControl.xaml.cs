/*
 * Code-behind for RequestOptionsControl that only loads its XAML layout in the constructor, with
 * no further logic.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Request
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for RequestOptionsControl.xaml
    /// </summary>
    public partial class RequestOptionsControl : UserControl
    {
        public RequestOptionsControl()
        {
            this.InitializeComponent();
        }
    }
}

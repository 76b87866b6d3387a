/*
 * Code-behind for RequestOptionsOverlayControl that only loads its XAML layout in the constructor,
 * adding no further logic.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Request
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for RequestOptionsOverlayControl.xaml
    /// </summary>
    public partial class RequestOptionsOverlayControl : UserControl
    {
        public RequestOptionsOverlayControl()
        {
            this.InitializeComponent();
        }
    }
}

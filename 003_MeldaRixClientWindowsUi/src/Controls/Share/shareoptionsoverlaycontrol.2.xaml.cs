/*
 * Code-behind that only loads the XAML markup for the share options overlay.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareOptionsOverlayControl : UserControl
    {
        public ShareOptionsOverlayControl()
        {
            InitializeComponent();
        }
    }
}

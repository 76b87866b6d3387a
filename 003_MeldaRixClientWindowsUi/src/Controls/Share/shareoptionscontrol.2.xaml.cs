/*
 * Code-behind that only loads the XAML layout for share options.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareOptionsControl : UserControl
    {
        public ShareOptionsControl()
        {
            InitializeComponent();
        }
    }
}

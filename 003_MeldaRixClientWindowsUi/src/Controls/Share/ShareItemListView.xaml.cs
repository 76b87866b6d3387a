/*
 * Code-behind that only loads its XAML layout.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareItemListView
    {
        public ShareItemListView()
        {
            InitializeComponent();
        }
    }
}

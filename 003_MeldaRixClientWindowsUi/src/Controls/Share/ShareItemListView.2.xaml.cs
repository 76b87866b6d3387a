/*
 * Code-behind for a share item list view; the constructor only loads its XAML, which defines all
 * behavior.
 */
#region

using System.Windows.Controls;

#endregion

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    ///     Interaction logic for ShareItemListView.xaml
    /// </summary>
    public partial class ShareItemListView : UserControl
    {
        public ShareItemListView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a share link control; the constructor only loads its XAML, which defines all
 * behavior.
 */
#region

using System.Windows.Controls;

#endregion

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    ///     Interaction logic for ShareLinkControl.xaml
    /// </summary>
    public partial class ShareLinkControl : UserControl
    {
        public ShareLinkControl()
        {
            InitializeComponent();
        }
    }
}

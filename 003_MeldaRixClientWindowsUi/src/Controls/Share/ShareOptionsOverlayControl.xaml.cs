/*
 * Code-behind that only loads its XAML layout. The animation import is not used here.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for ShareOptionsOverlayControl.xaml
    /// </summary>
    public partial class ShareOptionsOverlayControl
    {
        public ShareOptionsOverlayControl()
        {
            InitializeComponent();
        }
    }
}

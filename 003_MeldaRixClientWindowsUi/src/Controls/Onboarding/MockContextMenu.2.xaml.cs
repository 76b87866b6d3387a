using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    /// <summary>
    /// A mock context menu.
    /// </summary>
    public partial class MockContextMenu : UserControl
    {
        /// <summary>
        /// Only loads its XAML; a static picture used in first-run guidance.
        /// </summary>
        public MockContextMenu()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    /// <summary>
    /// Interaction logic for MockExplorer.xaml
    /// </summary>
    public partial class MockExplorer : UserControl
    {
        /// <summary>
        /// Only loads its XAML; a static screen for guidance.
        /// </summary>
        public MockExplorer()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    /// <summary>
    /// Interaction logic for MockDashboard.xaml
    /// </summary>
    public partial class MockDashboard : UserControl
    {
        /// <summary>
        /// Only loads its XAML, a static screen for first-run guidance.
        /// </summary>
        public MockDashboard()
        {
            InitializeComponent();
        }
    }
}

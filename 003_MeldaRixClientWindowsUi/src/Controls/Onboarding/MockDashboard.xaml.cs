/*
 * Builds the MockDashboard user control from its XAML markup, with no logic beyond
 * InitializeComponent.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MockDashboard.xaml
    /// </summary>
    public partial class MockDashboard : UserControl
    {
        public MockDashboard()
        {
            this.InitializeComponent();
        }
    }
}

/*
 * Builds the MockExplorer user control from its XAML markup, adding no logic beyond
 * InitializeComponent.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MockExplorer.xaml
    /// </summary>
    public partial class MockExplorer : UserControl
    {
        public MockExplorer()
        {
            this.InitializeComponent();
        }
    }
}

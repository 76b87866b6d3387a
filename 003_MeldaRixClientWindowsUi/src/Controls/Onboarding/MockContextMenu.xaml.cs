/*
 * Builds the MockContextMenu user control from its XAML markup, with no logic beyond
 * InitializeComponent.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MockContextMenu.xaml
    /// </summary>
    public partial class MockContextMenu : UserControl
    {
        public MockContextMenu()
        {
            this.InitializeComponent();
        }
    }
}

/*
 * Code-behind for a debug panel that only builds its XAML content and holds no state.
 */
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DebugPanel : UserControl
    {
        public DebugPanel()
        {
            InitializeComponent();
        }

        private void ToggleOfflineMode_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}

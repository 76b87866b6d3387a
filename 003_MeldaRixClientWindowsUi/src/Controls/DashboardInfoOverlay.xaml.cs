using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Exposes only a command; any text it shows has to come from its template or content.
    /// </summary>
    public class DashboardInfoOverlay : UserControl
    {
        public DashboardInfoOverlay()
        {
        }

        // Using a DependencyProperty as the backing store for Command.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(DashboardInfoOverlay), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
    }
}

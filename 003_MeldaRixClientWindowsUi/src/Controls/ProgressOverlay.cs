using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A busy indicator laid over a window: a translucent cover with a running progress bar. It
    /// starts collapsed and is shown by setting or binding Visibility.
    /// </summary>
    public class ProgressOverlay : UserControl
    {
        public ProgressOverlay()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
            Content = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 160,
                Height = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}

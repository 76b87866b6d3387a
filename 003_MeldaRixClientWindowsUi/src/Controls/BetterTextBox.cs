using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A TextBox that can show an error state (a red border) and a banner state (a highlighted
    /// background, used while the text goes into an encrypted email).
    /// </summary>
    public class BetterTextBox : TextBox
    {
        public static readonly DependencyProperty ShowErrorStateProperty =
            DependencyProperty.Register(nameof(ShowErrorState), typeof(bool), typeof(BetterTextBox),
                new PropertyMetadata(false, ShowErrorState_Changed));

        public static readonly DependencyProperty ShowBannerProperty =
            DependencyProperty.Register(nameof(ShowBanner), typeof(bool), typeof(BetterTextBox),
                new PropertyMetadata(false, ShowBanner_Changed));

        public bool ShowErrorState
        {
            get { return (bool)GetValue(ShowErrorStateProperty); }
            set { SetValue(ShowErrorStateProperty, value); }
        }

        public bool ShowBanner
        {
            get { return (bool)GetValue(ShowBannerProperty); }
            set { SetValue(ShowBannerProperty, value); }
        }

        private static void ShowErrorState_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (BetterTextBox)d;
            if ((bool)e.NewValue)
            {
                textBox.BorderBrush = Brushes.Red;
            }
            else
            {
                textBox.ClearValue(BorderBrushProperty);
            }
        }

        private static void ShowBanner_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (BetterTextBox)d;
            if ((bool)e.NewValue)
            {
                textBox.Background = Brushes.LightYellow;
            }
            else
            {
                textBox.ClearValue(BackgroundProperty);
            }
        }
    }
}

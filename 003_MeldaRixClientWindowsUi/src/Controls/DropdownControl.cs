using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A labelled drop-down list. ShowHelp marks the choice as one that needs a word of help
    /// (a file box destination limits how long access lasts); the label then asks for attention.
    /// </summary>
    public class DropdownControl : UserControl
    {
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(DropdownControl),
                new PropertyMetadata(null, LabelText_Changed));

        public static readonly DependencyProperty ShowHelpProperty =
            DependencyProperty.Register(nameof(ShowHelp), typeof(bool), typeof(DropdownControl),
                new PropertyMetadata(false, ShowHelp_Changed));

        private readonly TextBlock labelTextBlock;

        public DropdownControl()
        {
            labelTextBlock = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 4) };
            var layout = new StackPanel();
            layout.Children.Add(labelTextBlock);
            layout.Children.Add(new ComboBox());
            Content = layout;
        }

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        public bool ShowHelp
        {
            get { return (bool)GetValue(ShowHelpProperty); }
            set { SetValue(ShowHelpProperty, value); }
        }

        private static void LabelText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (DropdownControl)d;
            control.labelTextBlock.Text = (string)e.NewValue;
            control.labelTextBlock.Visibility = string.IsNullOrEmpty((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void ShowHelp_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DropdownControl)d).labelTextBlock.FontWeight = (bool)e.NewValue ? FontWeights.Bold : FontWeights.Normal;
        }
    }
}

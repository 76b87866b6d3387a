using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Controls.Automation;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// An on/off switch with a prompt: Header is shown on the left, the slider on the right.
    /// IsChecked binds two-way by default and follows the slider.
    /// </summary>
    public class BetterToggleSwitch : UserControl
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(BetterToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsChecked_Changed));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(string), typeof(BetterToggleSwitch),
                new PropertyMetadata(null, Header_Changed));

        public BetterToggleSwitch()
        {
            PromptTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            InternalSlider = new ToggleSlider { VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(InternalSlider, Dock.Right);

            InternalSlider.Checked += InternalSlider_CheckedChanged;
            InternalSlider.Unchecked += InternalSlider_CheckedChanged;

            var layout = new DockPanel();
            layout.Children.Add(InternalSlider);
            layout.Children.Add(PromptTextBlock);
            Content = layout;
        }

        public TextBlock PromptTextBlock { get; }

        public ToggleSlider InternalSlider { get; }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        private static void IsChecked_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BetterToggleSwitch)d).InternalSlider.IsChecked = (bool)e.NewValue;
        }

        private static void Header_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BetterToggleSwitch)d).PromptTextBlock.Text = (string)e.NewValue;
        }

        private void InternalSlider_CheckedChanged(object sender, RoutedEventArgs e)
        {
            IsChecked = InternalSlider.IsChecked;
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BetterToggleSwitchAutomationPeer(this);
        }
    }
}

using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A labelled drop-down list of ItemsSource; SelectedItem binds two-way. ShowHelp marks the
    /// choice as one that needs a word of help (a file box destination limits how long access
    /// lasts); the label then asks for attention.
    /// </summary>
    public class DropdownControl : UserControl
    {
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(DropdownControl),
                new PropertyMetadata(null, LabelText_Changed));

        public static readonly DependencyProperty ShowHelpProperty =
            DependencyProperty.Register(nameof(ShowHelp), typeof(bool), typeof(DropdownControl),
                new PropertyMetadata(false, ShowHelp_Changed));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DropdownControl));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DropdownControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(DropdownControl));

        private readonly TextBlock labelTextBlock;

        public DropdownControl()
        {
            labelTextBlock = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 4) };
            var comboBox = new ComboBox();
            comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsSource)) { Source = this });
            comboBox.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(SelectedItem)) { Source = this, Mode = BindingMode.TwoWay });
            comboBox.SetBinding(ItemsControl.ItemTemplateProperty, new Binding(nameof(ItemTemplate)) { Source = this });

            var layout = new StackPanel();
            layout.Children.Add(labelTextBlock);
            layout.Children.Add(comboBox);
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

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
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

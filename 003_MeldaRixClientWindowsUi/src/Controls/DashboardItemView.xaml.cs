using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DashboardItemView : Control
    {
        /// <summary>
        /// Overriding the default style key makes WPF look for an implicit style keyed by this
        /// type. Without it the control falls back to the base Control style and has no template to
        /// render.
        /// </summary>
        static DashboardItemView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof (DashboardItemView), new FrameworkPropertyMetadata(typeof (DashboardItemView)));
        }

        // Using a DependencyProperty as the backing store for ItemIconSource.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ItemIconSourceProperty =
            DependencyProperty.Register("ItemIconSource", typeof(ImageSource), typeof(DashboardItemView), new PropertyMetadata(null));

        /// <summary>
        /// Null by default, meaning no icon until one is bound.
        /// </summary>
        public ImageSource ItemIconSource
        {
            get { return (ImageSource) GetValue(ItemIconSourceProperty); }
            set { SetValue(ItemIconSourceProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ItemName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ItemNameProperty =
            DependencyProperty.Register("ItemName", typeof(string), typeof(DashboardItemView), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to an empty string rather than null, so the template always sees text for
        /// ItemName and Description.
        /// </summary>
        public string ItemName
        {
            get { return (string) GetValue(ItemNameProperty); }
            set { SetValue(ItemNameProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Description.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(DashboardItemView), new PropertyMetadata(string.Empty));

        public string Description
        {
            get { return (string) GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }
    }
}

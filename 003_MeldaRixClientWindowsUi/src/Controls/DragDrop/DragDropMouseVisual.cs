/*
 * Draws a small cascaded stack of file icons, at most three, for the data being dragged. The icon
 * grid is looked up when the template is applied. The stack is rebuilt when the control loads and
 * again whenever DragData changes. Each rebuild clears the grid and adds one element per external
 * file name, either a plain Image or an IconTemplate instance whose data context is the icon
 * bitmap.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using MeldaRix.Client.Windows.Ui.Converters;
    using MeldaRix.Client.Windows.Ui.Extensions;
    using MeldaRix.Client.Windows.Ui.Helpers;

    public class DragDropMouseVisual : ContentControl
    {
        private Grid iconStack;
        /// <summary>
        /// A single converter is shared by every instance, since it is created once per type.
        /// </summary>
        private static readonly ItemIconConverter IconConverter = new ItemIconConverter();

        public DragDropMouseVisual()
        {
            this.Loaded += this.DragDropMouseVisual_Loaded;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.iconStack = this.GetTemplateChild("IconStack") as Grid;
        }
    
        void DragDropMouseVisual_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateIconStack();
        }

        void UpdateIconStack()
        {
            // Before the template is applied there is no grid, so the call does nothing; the
            // Loaded handler runs it again later.
            if (this.iconStack == null)
                return;

            // Clearing before the null check means that setting DragData to null leaves an empty
            // stack rather than icons from an earlier drag.
            this.iconStack.Children.Clear();
            if (this.DragData == null)
                return;

            // Only the first three names are used, however many files are dragged.
            var files = this.DragData.GetExternalFileNames().Take(3).ToList();

            for (var index = 0; index < files.Count; ++index)
            {
                var file = files[index];
                // The converter's result is cast to BitmapImage, so it must return that type for
                // each file name.
                var bitmapSource = (BitmapImage)IconConverter.Convert(
                    file,
                    null,
                    ItemIconHelper.IconSize.Large,
                    null);
                FrameworkElement child;

                if (this.IconTemplate == null)
                {
                    child = new Image { Source = bitmapSource };
                }
                else
                {
                    child = (FrameworkElement)this.IconTemplate.LoadContent();
                    child.DataContext = bitmapSource;
                }

                // Each icon sits 5 units further right and down than the previous one. Indexes 0,
                // 1 and 2 get margins 0, 5 and 10, which forms the cascade.
                child.Margin = new Thickness(index * 5, index * 5, 0, 0);
                this.iconStack.Children.Add(child);
            }
        }

        public IDataObject DragData
        {
            get { return (IDataObject)GetValue(DragDataProperty); }
            set { this.SetValue(DragDataProperty, value); }
        }

        private static void DragData_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DragDropMouseVisual)d).UpdateIconStack();
        }

        public static readonly DependencyProperty DragDataProperty =
            DependencyProperty.Register(
                "DragData",
                typeof(IDataObject),
                typeof(DragDropMouseVisual),
                new PropertyMetadata(null, DragData_Changed));

        public ControlTemplate IconTemplate
        {
            get { return (ControlTemplate)GetValue(IconTemplateProperty); }
            set { this.SetValue(IconTemplateProperty, value); }
        }

        public static readonly DependencyProperty IconTemplateProperty =
            DependencyProperty.Register(
                "IconTemplate",
                typeof(ControlTemplate),
                typeof(DragDropMouseVisual));
    }
}

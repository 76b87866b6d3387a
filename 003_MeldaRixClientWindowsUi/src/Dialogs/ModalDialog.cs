using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    /// <summary>
    /// A dialog shown inside a window: it covers the window's layout with a translucent backdrop
    /// and shows its body in the middle until it is closed.
    /// </summary>
    public abstract class ModalDialog : UserControl
    {
        private readonly Border body;

        protected ModalDialog()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0x00, 0x00));
            body = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(20),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Content = body;
        }

        /// <summary>
        /// The window to show the dialog in. When none is given, the active window is used, or
        /// else the last one opened.
        /// </summary>
        public BaseWindow ParentWindow { get; set; }

        protected UIElement Body
        {
            get { return body.Child; }
            set { body.Child = value; }
        }

        public virtual void Show()
        {
            ParentWindow = ParentWindow ?? FindParentWindow();
            ParentWindow?.ShowDialog(this);
        }

        public virtual void Close()
        {
            ParentWindow?.RemoveDialog(this);
        }

        private static BaseWindow FindParentWindow()
        {
            var windows = Application.Current.Windows.OfType<BaseWindow>().ToList();
            return windows.FirstOrDefault(window => window.IsActive) ?? windows.LastOrDefault();
        }
    }
}

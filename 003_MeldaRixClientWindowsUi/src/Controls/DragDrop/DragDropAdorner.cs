/*
 * Holds the visual state of a drop target during drag and drop. The three IDragDropFeedback
 * callbacks set or clear IsDragOver, which a template can bind to. The remaining dependency
 * properties carry the hover brush, an optional click command with a flag for showing it, a prompt
 * string and a layout direction. The class itself reads none of these other properties; they exist
 * for the template to consume.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public class DragDropAdorner : Control, IDragDropFeedback
    {
        /// <summary>
        /// Entering sets the flag, while both leaving and dropping clear it. The hover state
        /// therefore ends whether the drag is abandoned or completed over this target.
        /// </summary>
        public void OnDragEnter()
        {
            this.IsDragOver = true;
        }

        public void OnDragLeave()
        {
            this.IsDragOver = false;
        }

        public void OnDrop()
        {
            this.IsDragOver = false;
        }

        public Brush HoverBackground
        {
            get { return (Brush)GetValue(HoverBackgroundProperty); }
            set { this.SetValue(HoverBackgroundProperty, value); }
        }

        /// <summary>
        /// Registered without default metadata, so HoverBackground, like ClickCommand and Prompt,
        /// starts as null.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.Register(
                "HoverBackground",
                typeof(Brush),
                typeof(DragDropAdorner));

        public bool IsDragOver
        {
            get { return (bool)GetValue(IsDragOverProperty); }
            // The CLR setter is private, so outside code using the property reads the state and
            // only the drag callbacks change it.
            private set { this.SetValue(IsDragOverProperty, value); }
        }

        /// <summary>
        /// Defaults to false, so a fresh adorner shows no hover until OnDragEnter runs.
        /// </summary>
        public static readonly DependencyProperty IsDragOverProperty =
            DependencyProperty.Register(
                "IsDragOver",
                typeof(bool),
                typeof(DragDropAdorner),
                new PropertyMetadata(false));

        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { this.SetValue(ClickCommandProperty, value); }
        }

        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register(
                "ClickCommand",
                typeof(ICommand),
                typeof(DragDropAdorner));

        public bool ShowCommand
        {
            get { return (bool)GetValue(ShowCommandProperty); }
            set { this.SetValue(ShowCommandProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so the command is shown unless a caller turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowCommandProperty =
            DependencyProperty.Register(
                "ShowCommand",
                typeof(bool),
                typeof(DragDropAdorner),
                new PropertyMetadata(true));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { this.SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Defaults to Vertical when no orientation is supplied.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(
                "Orientation",
                typeof(Orientation),
                typeof(DragDropAdorner),
                new PropertyMetadata(Orientation.Vertical));

        public string Prompt
        {
            get { return (string)GetValue(PromptProperty); }
            set { this.SetValue(PromptProperty, value); }
        }

        public static readonly DependencyProperty PromptProperty =
            DependencyProperty.Register(
                "Prompt",
                typeof(string),
                typeof(DragDropAdorner));
    }
}

/*
 * Positions drag content near the mouse pointer instead of stretching it over the adorned element.
 * The content is shifted 40 units left of the offsets and up by its own height.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class DragDropMouseAdorner : AdornerContentPresenter
    {
        public DragDropMouseAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            this.FullSize = false;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var transformGroup = (GeneralTransformGroup)base.GetDesiredTransform(transform);
            // This assumes the base transform group's second child is a TranslateTransform. For
            // example, LeftOffset 100, TopOffset 50 and a content height of 30 give X 60 and Y 20.
            var translateTransform = (TranslateTransform)transformGroup.Children[1];

            translateTransform.X = this.LeftOffset - 40;
            translateTransform.Y = this.TopOffset - ((FrameworkElement)Content).ActualHeight;

            return transformGroup;
        }
    }
}

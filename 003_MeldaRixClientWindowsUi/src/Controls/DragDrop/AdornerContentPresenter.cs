namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;

    /// <summary>
    /// An adorner that shows any content over the element it adorns. With FullSize the content
    /// covers the whole element; otherwise it takes its own size. LeftOffset and TopOffset move
    /// the content from the element's top left corner.
    /// </summary>
    public class AdornerContentPresenter : Adorner
    {
        private readonly ContentPresenter contentPresenter = new ContentPresenter();
        private double leftOffset;
        private double topOffset;

        public AdornerContentPresenter(UIElement adornedElement)
            : base(adornedElement)
        {
            this.FullSize = true;
            this.AddVisualChild(this.contentPresenter);
        }

        public AdornerContentPresenter(UIElement adornedElement, object content)
            : this(adornedElement)
        {
            this.Content = content;
        }

        public object Content
        {
            get { return this.contentPresenter.Content; }
            set { this.contentPresenter.Content = value; }
        }

        public bool FullSize { get; set; }

        public double LeftOffset
        {
            get { return this.leftOffset; }
            set
            {
                this.leftOffset = value;
                this.UpdatePosition();
            }
        }

        public double TopOffset
        {
            get { return this.topOffset; }
            set
            {
                this.topOffset = value;
                this.UpdatePosition();
            }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return this.contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (this.FullSize)
            {
                this.contentPresenter.Measure(this.AdornedElement.RenderSize);
                return this.AdornedElement.RenderSize;
            }

            this.contentPresenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.contentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = this.FullSize ? this.AdornedElement.RenderSize : this.contentPresenter.DesiredSize;
            this.contentPresenter.Arrange(new Rect(size));
            return size;
        }

        /// <summary>
        /// The group holds the layer's transform first and the offsets as a TranslateTransform
        /// second.
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var transformGroup = new GeneralTransformGroup();
            transformGroup.Children.Add(base.GetDesiredTransform(transform));
            transformGroup.Children.Add(new TranslateTransform(this.LeftOffset, this.TopOffset));
            return transformGroup;
        }

        private void UpdatePosition()
        {
            (this.Parent as AdornerLayer)?.Update(this.AdornedElement);
        }
    }
}

/*
 * Tracks vertical scrolling of a ListView, draws sort-direction arrows on column headers, and
 * provides an event-args type that snapshots a selection change. BetterGridView does nothing until
 * Initialize receives its ListView, which must happen after the visual tree exists. Initialize
 * finds the ScrollViewer and its ScrollContentPresenter and ItemsPresenter, records their margins
 * plus offset margins from application resources, and subscribes to ScrollChanged. A vertical
 * change while idle sets IsScrolling, which stays set until two readings of VerticalOffset match.
 * SortAdorner draws a grey triangle to the right of a column label, or near the header's right
 * edge.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls {
    /// <summary>
    /// Keeps a copy of the old selection, so later changes to the source list do not alter OldList.
    /// OfType drops null entries, and a null oldList throws. NewList is stored exactly as passed.
    /// </summary>
    public class PreviewSelectionChangedEventArgs {
        private readonly System.Collections.Generic.IReadOnlyList<object> oldList;
        private readonly System.Collections.IList newList;

        public PreviewSelectionChangedEventArgs(System.Collections.IList oldList, System.Collections.IList newList) {
            this.oldList = new System.Collections.ObjectModel.ReadOnlyCollection<object>(
                new System.Collections.Generic.List<object>(System.Linq.Enumerable.OfType<object>(oldList)));
            this.newList = newList;
        }

        public System.Collections.Generic.IReadOnlyList<object> OldList { get { return this.oldList; } }
        public System.Collections.IList NewList { get { return this.newList; } }
    }

    /// <summary>
    /// Gridview that tracks whether the scrollviewer of its parent list is currently scrolling.
    /// </summary>
    public class BetterGridView : GridView
    {
        #region Member Variables

        private ListView parent;
        private ScrollContentPresenter scrollContentPresenter;
        private ItemsPresenter itemsPresenter;
        /// <summary>
        /// The on-scroll margins come from application resources, and the default margins are read
        /// from the presenters before any change. Apply and Reset swap between these two pairs.
        /// </summary>
        private Thickness scrollContentPresenterOnScrollThickness;
        private Thickness scrollContentPresenterDefaultThickness;
        private Thickness itemsPresenterOnScrollThickness;
        private Thickness itemsPresenterDefaultThickness;
        /// <summary>
        /// Looked up by name in the ScrollViewer template and optional: it stays null when the
        /// template has no such part.
        /// </summary>
        private Rectangle headerBackgroundRectangle;

        #endregion

        /// <summary>
        /// Gets or sets whether the gridview is currently scrolling or not.
        /// </summary>
        public bool IsScrolling
        {
            get
            {
                return (bool)this.GetValue(IsScrollingProperty);
            }
            set
            {
                this.SetValue(IsScrollingProperty, value);
            }
        }

        /// <summary>
        /// A dependency property, so bindings and triggers see every change; it starts false.
        /// </summary>
        public static readonly DependencyProperty IsScrollingProperty =
            DependencyProperty.Register("IsScrolling", typeof(bool), typeof(BetterGridView), new PropertyMetadata(false));

        /// <summary>
        /// Both delays are in milliseconds for Task.Delay: 50 ms before the first comparison, then
        /// 10 ms between later checks.
        /// </summary>
        public const int InitialScrollDelay = 50;
        public const int ScrollIncrementCheckDelay = 10;

        /// <summary>
        /// If either presenter is missing, this returns before subscribing, and IsScrolling then
        /// never changes.
        /// </summary>
        public void Initialize(ListView parentListView)
        {
            this.parent = parentListView;

            if (!this.FindNecessaryVisualChildren())
            {
                return;
            }

            this.RegisterScrollEventListener();
        }

        private bool FindNecessaryVisualChildren()
        {
            // Looks up the first ScrollViewer under the ListView; the same lookup is repeated when
            // subscribing.
            ScrollViewer scrollViewer = this.parent.FindVisualChild<ScrollViewer>();
            if (scrollViewer != null && scrollViewer.Template != null)
            {
                this.headerBackgroundRectangle = scrollViewer.Template.FindName("HeaderBackgroundRect", scrollViewer) as Rectangle;
            }

            this.scrollContentPresenter = this.parent.FindVisualChild<ScrollContentPresenter>();
            if (this.scrollContentPresenter == null)
            {
                return false;
            }

            this.itemsPresenter = this.scrollContentPresenter.FindVisualChild<ItemsPresenter>();
            if (this.itemsPresenter == null)
            {
                return false;
            }

            // Captured before any offset is applied, so ResetScrollOffset can restore the layout
            // the template produced.
            this.scrollContentPresenterDefaultThickness = this.scrollContentPresenter.Margin;
            // FindResource throws when the key is absent, so both offset resources must be defined
            // for Initialize to succeed.
            this.scrollContentPresenterOnScrollThickness = (Thickness)Application.Current.FindResource("ListViewItemScrollViewerOffset");
            this.itemsPresenterDefaultThickness = this.itemsPresenter.Margin;

            this.itemsPresenterOnScrollThickness = (Thickness)Application.Current.FindResource("ListViewItemPresenterOffset");

            return true;
        }

        /// <summary>
        /// Needs FindNecessaryVisualChildren to have returned true, because both presenter fields
        /// are dereferenced.
        /// </summary>
        private void ApplyScrollOffset()
        {
            this.scrollContentPresenter.Margin = this.scrollContentPresenterOnScrollThickness;
            this.itemsPresenter.Margin = this.itemsPresenterOnScrollThickness;
        }

        private void RegisterScrollEventListener()
        {
            ScrollViewer ScrollViewerlistViewScrollViewer = this.parent.FindVisualChild<ScrollViewer>();
            ScrollViewerlistViewScrollViewer.ScrollChanged += this.ScrollViewerOnScrollChanged;
        }

        private async void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs scrollChangedEventArgs)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null)
            {
                return;
            }

            // Only vertical movement counts. The IsScrolling guard stops the many ScrollChanged
            // events of one scroll from starting more polling loops.
            if (scrollChangedEventArgs.VerticalChange != 0 && !this.IsScrolling)
            {
                this.IsScrolling = true;

                double offset = scrollViewer.VerticalOffset;

                // The handler resumes on the dispatcher thread after each await, so reading
                // VerticalOffset and setting IsScrolling stay on the UI thread.
                await Task.Delay(InitialScrollDelay);

                // Scroll has finished when the vertical offset of two subsequent checks are identical
                while (offset != scrollViewer.VerticalOffset)
                {
                    offset = scrollViewer.VerticalOffset;
                    
                    await Task.Delay(ScrollIncrementCheckDelay);
                }

                this.IsScrolling = false;
            }
        }

        /// <summary>
        /// Restores both captured margins and clears IsScrolling.
        /// </summary>
        private void ResetScrollOffset()
        {
            this.scrollContentPresenter.Margin = this.scrollContentPresenterDefaultThickness;
            this.itemsPresenter.Margin = this.itemsPresenterDefaultThickness;
            this.IsScrolling = false;
        }
    }

    /// <summary>
    ///     Draws an ascending or descending arrow
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Optional. When it lies inside the adorned element, the arrow is placed 4 px past its
        /// right edge.
        /// </summary>
        private readonly FrameworkElement columnLabel;

        /// <summary>
        ///     The direction in which the arrow should be point
        /// </summary>
        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, FrameworkElement columnLabel, ListSortDirection dir)
            : base(element)
        {
            this.columnLabel = columnLabel;
            Direction = dir;
        }

        #region Geometry

        /// <summary>
        /// Both are 6 by 6 triangles: the ascending one has its apex at the top centre (3,0), the
        /// descending one at the bottom centre (3,6).
        /// </summary>
        private static readonly Geometry AscGeometry = Geometry.Parse("M 0 6 L 3 0 L 6 6 Z");
        private static readonly Geometry DescGeometry = Geometry.Parse("M 0 0 L 3 6 L 6 0 Z");

        #endregion Geometry

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Point offset = new Point(GetXOffset(), GetYOffset());

            drawingContext.PushTransform(new TranslateTransform(offset.X, offset.Y));

            Geometry geometry = AscGeometry;
            if (Direction == ListSortDirection.Descending)
                geometry = DescGeometry;

            // if the listview is shirnking so at to kill the right of the header, dont draw anything
            if (AdornedElement.RenderSize.Width > offset.X + geometry.Bounds.Width )
            {
                drawingContext.DrawGeometry( new SolidColorBrush(Color.FromArgb(255, 170, 170, 170)), null, geometry);
                drawingContext.Pop();
            }
        }

        private double GetXOffset()
        {
            if (columnLabel != null)
            {
                try
                {
                    if (AdornedElement.IsAncestorOf(columnLabel))
                    {
                        // Maps the label's top-right corner into the adorned element's
                        // coordinates.
                        Point labelOffset = columnLabel.TransformToAncestor(AdornedElement).Transform(new Point(columnLabel.RenderSize.Width, 0));
                        return labelOffset.X + 4.0;
                    }
                }
                catch (System.InvalidOperationException)
                {
                    // Trying the different controls on the actual preferences page will sometimes throw a runtime error claiming that the columnLabel is not a child of the AdornedElement
                    // I'm assuming the problem has to do with adorners under a recently remove VisualBrush (sorry random name) but haven't figured out how to reproduce it.
                    // So I'm just gracefully ignoring it
                }
            }

            // The fallback keeps the 6 px arrow 9 px inside the right edge.
            return AdornedElement.RenderSize.Width - 15.0;
        }

        private double GetYOffset()
        {
            // Example: a header 25 high gives (25 − 5) / 2 = 10.
            return (AdornedElement.RenderSize.Height - 5.0) / 2.0;
        }
    }
}

using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A ListView that reports when a scroll down reaches the end of its list, so the next page
    /// can be fetched.
    /// </summary>
    public class BetterListView : ListView
    {
        public BetterListView()
        {
            // ScrollChanged bubbles up from the ScrollViewer in the template.
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        }

        public event ScrollChangedEventHandler ScrollAtEnd;

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.OriginalSource is ScrollViewer scrollViewer
                && e.VerticalChange > 0
                && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight)
            {
                ScrollAtEnd?.Invoke(this, e);
            }
        }
    }
}

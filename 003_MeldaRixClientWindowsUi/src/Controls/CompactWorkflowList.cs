using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The narrow list of workflows, one file name a row, shown when the workflows window is too
    /// small for the full grid. ScrollChanged passes on the scrolls of its ScrollViewer, with the
    /// ScrollViewer as sender.
    /// </summary>
    public class CompactWorkflowList : ListBox
    {
        public CompactWorkflowList()
        {
            DisplayMemberPath = "FileName";
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        }

        public event ScrollChangedEventHandler ScrollChanged;

        /// <summary>
        /// Shows the workflows of the window's view model.
        /// </summary>
        public Task Load()
        {
            SetBinding(ItemsSourceProperty, new Binding("Workflows"));
            return Task.CompletedTask;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollChanged?.Invoke(e.OriginalSource, e);
        }
    }
}

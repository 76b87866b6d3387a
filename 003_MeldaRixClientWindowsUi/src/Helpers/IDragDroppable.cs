/*
 * Drop-target contract: adorner label, current drag arguments, a validity test, and an async drop
 * yielding a bool.
 */
using System.Threading.Tasks;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IDragDroppable
    {
        string DragAdornerLabel { get; }

        DragEventArgs DragDropArgs { get; set; }

        bool IsValidDrop(DragEventArgs e);

        Task<bool> Drop(IDataObject data);
    }
}

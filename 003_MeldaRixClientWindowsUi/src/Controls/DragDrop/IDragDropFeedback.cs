/*
 * Receives notifications when a drag enters, leaves, or is dropped.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.DragDrop
{
    public interface IDragDropFeedback
    {
        void OnDragEnter();

        void OnDragLeave();

        void OnDrop();
    }
}

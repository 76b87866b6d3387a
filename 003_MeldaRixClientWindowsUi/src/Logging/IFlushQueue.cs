/*
 * Logging queue contract with a single Flush operation.
 */
namespace MeldaRix.Client.Windows.Ui.Logging
{
    public interface IFlushQueue
    {
        void Flush();
    }
}

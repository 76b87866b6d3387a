/*
 * Handles an add-in IPC command asynchronously through a parameterless Handle call.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver
{
    public interface IAddinIpcCommandHandler
    {
        Task Handle();
    }
}

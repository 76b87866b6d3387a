/*
 * Creates a two-way add-in connection from separate sender and receiver pipe names.
 */
namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Factory
{
    public interface IAddinBidirectionalConnectionFactory
    {
        IAddinBidirectionalConnection GetAddinBidirectionalConnection(string senderPipeName, string receiverPipeName);
    }
}

/*
 * Contract for turning a remote item into its full local connector path.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Types;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IConnectorPathBuilder
    {
        Task<InternalPath> Build(Item item);
    }
}

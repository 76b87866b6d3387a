using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Maps paths on the mounted drive to the cloud items they stand for.
    /// </summary>
    public interface IMeldaRixDriveService
    {
        Task<IEnumerable<Item>> GetInternalItemsAsync(IEnumerable<string> mountPointPaths);
    }
}

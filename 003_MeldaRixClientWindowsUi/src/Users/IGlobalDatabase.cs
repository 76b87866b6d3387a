using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Windows.Ui.Users
{
    /// <summary>
    /// The database that holds every user cached on the machine.
    /// </summary>
    public interface IGlobalDatabase
    {
        Task<List<ILocalUser>> GetAllAsync();
    }
}

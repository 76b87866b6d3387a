using System.Threading.Tasks;
using System.Collections.Generic;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Commands arrive as plain strings, so an unrecognised name can only be detected at run time.
    /// </summary>
    public interface IContextMenuActionHandler
    {
        /// <summary>
        /// Executes a given command on the provided local paths.
        /// </summary>
        /// <param name="command">The command to execute.</param>
        /// <param name="localPaths">The local paths to perform the action on.</param>
        Task<string> ExecuteCommand(string command, List<MountPointPath> localPaths);
    }
}

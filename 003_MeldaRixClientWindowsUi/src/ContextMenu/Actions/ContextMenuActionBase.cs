using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Base of the context-menu actions: each checks its own permission in CanExecute before
    /// Execute does its work.
    /// </summary>
    public abstract class ContextMenuActionBase : IContextMenuAction
    {
        protected readonly IPermissionService permissionService;
        protected readonly IReportingService reportingService;

        protected ContextMenuActionBase(IPermissionService permissionService, IReportingService reportingService)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
        }

        public abstract Task Execute();

        protected abstract Task<bool> CanExecute();

        /// <summary>
        /// Files when every item is a file, Folders when every item is a folder, otherwise Mix.
        /// </summary>
        protected static ItemsSelectionType GetSelectionType(IEnumerable<IFileSystemItem> items)
        {
            if (items.All(item => item is FileSystemFile))
            {
                return ItemsSelectionType.Files;
            }

            if (items.All(item => item is FileSystemFolder))
            {
                return ItemsSelectionType.Folders;
            }

            return ItemsSelectionType.Mix;
        }
    }
}

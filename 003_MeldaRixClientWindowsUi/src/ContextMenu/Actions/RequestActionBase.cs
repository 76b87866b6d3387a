/*
 * Base for request actions started from a folder's context menu. Execute runs the permission check
 * and, only if it passes, the subclass's StartRequest; the default check just requires a parent
 * folder.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class RequestActionBase : ContextMenuActionBase
    {
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly Folder parentFolder;

        protected RequestActionBase(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            Folder parentFolder)
            : base(permissionService, reportingService)
        {
            this.dispatcherService = dispatcherService;
            this.parentFolder = parentFolder;
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            await StartRequest();
        }

        protected abstract Task StartRequest();

        /// <summary>
        /// Derived checks that call this first get the null-folder guard before any permission
        /// service call.
        /// </summary>
        protected override Task<bool> CanExecute()
        {
            if (parentFolder == null)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}

/*
 * Link share that loads the send view model through the base class and then runs its
 * GenerateLinkCommand.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ShareByLinkAction : ShareLinkActionBase
    {
        public ShareByLinkAction(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService,
            IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService, appService,
            identityService, dispatcherService, parentFolder, itemsToShare)
        {
        }

        protected override async Task StartShare()
        {
            await base.StartShare();
            // This relies on base.StartShare having loaded the view model and filled it with
            // exactly the selected items.
            sendViewModel.GenerateLinkCommand.Execute();
        }
    }
}

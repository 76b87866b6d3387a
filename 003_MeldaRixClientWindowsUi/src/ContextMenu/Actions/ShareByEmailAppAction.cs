/*
 * Link share that also sends an analytics event through the reporting service. It prepares the
 * send view model through the base StartShare and then runs its GetLinkCommand.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ShareByEmailAppAction : ShareLinkActionBase
    {
        public ShareByEmailAppAction(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService,
            IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService,
            appService, identityService, dispatcherService, parentFolder, itemsToShare)
        {
        }

        protected override async Task StartShare()
        {
            // The event goes out before the view model loads, including when this runs after a
            // confirmed prompt.
            reportingService.SendEvent(SFWindowsEventAction.GetShareWithEmailApp(itemsToShare));
            await base.StartShare();
            // sendViewModel is assigned inside base.StartShare, so this line must come after that
            // await.
            sendViewModel.GetLinkCommand.Execute();
        }
    }
}

using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;
using ShareLinkWindow = MeldaRix.Client.Windows.Ui.Windows.Share.Unified.ShareLinkWindow;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Link share in the unified share windows: one item opens the link window, several open the
    /// bundle window, which hands over to the link window when one item is left.
    /// </summary>
    public class UnifiedShareAction : ShareLinkActionBase
    {
        public UnifiedShareAction(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService,
            IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService,
            appService, identityService, dispatcherService, parentFolder, itemsToShare)
        {
        }

        protected override Task StartShare()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (itemsToShare.Count == 1)
                {
                    WindowManager.Show(() => new ShareLinkWindow(SendType.SendFile, ShareActionType.Link, parentFolder, itemsToShare, true));
                }
                else
                {
                    WindowManager.Show(() => new ShareBundleWindow(SendType.SendFile, parentFolder, itemsToShare, null));
                }
            });

            return Task.CompletedTask;
        }
    }
}

/*
 * Adds link-based request setup to the request base. The request view model is resolved from the
 * service locator, loaded for the parent folder as a link share and emptied of items, and the
 * check also needs link-request permission.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Ioc = MeldaRix.Client.Windows.Ui.Ioc;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class RequestLinkActionBase : RequestActionBase
    {
        /// <summary>
        /// Null until StartRequest runs; subclasses can use it only after calling base
        /// StartRequest.
        /// </summary>
        protected WindowsRequestItemsViewModel requestViewModel;

        protected RequestLinkActionBase(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            Folder parentFolder)
            : base(permissionService, reportingService, dispatcherService, parentFolder)
        {
        }

        protected override async Task StartRequest()
        {
            requestViewModel = Ioc.ServiceLocator.GetInstance<WindowsRequestItemsViewModel>("DummyRequestModel");
            await requestViewModel.LoadAsync(parentFolder, ShareActionType.Link);
            requestViewModel.Items.Clear();
        }

        /// <summary>
        /// The null-folder guard runs first, so the permission service is never asked about a null
        /// folder.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            if (!await base.CanExecute())
            {
                return false;
            }

            return await permissionService.CanRequestFilesLinkAsync(parentFolder);
        }
    }
}

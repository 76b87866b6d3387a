/*
 * Bundles the services, the parent folder and the items that a share-link request needs into one
 * value. All fields are readonly and set only by the constructor, so copying the struct copies
 * references to the same services. A default instance leaves every service and the folder null,
 * and ItemsToShare becomes a default ImmutableArray whose IsDefault is true.
 */
using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags.RequestParams
{
    public struct ShareLinkRequestParams
    {
        public readonly IPermissionService PermissionService;
        public readonly IAppService AppService;
        public readonly IReportingService ReportingService;
        public readonly IUIDispatcherService DispatcherService;
        public readonly IIdentityService IdentityService;
        public readonly Folder ParentFolder;
        /// <summary>
        /// ImmutableArray is a struct wrapping an array, so the item list cannot be changed through
        /// this field.
        /// </summary>
        public readonly ImmutableArray<Item> ItemsToShare;

        public ShareLinkRequestParams(
            IPermissionService permissionService,
            IAppService appService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            Folder parentFolder,
            ImmutableArray<Item> itemsToShare)
        {
            PermissionService = permissionService;
            AppService = appService;
            ReportingService = reportingService;
            DispatcherService = dispatcherService;
            IdentityService = identityService;
            ParentFolder = parentFolder;
            ItemsToShare = itemsToShare;
        }
    }
}

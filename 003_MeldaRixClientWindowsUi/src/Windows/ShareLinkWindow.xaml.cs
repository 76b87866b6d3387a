/*
 * Shows a share-link view for items inside a parent folder. Each Load, whether from the
 * constructor or from Reload, builds a new ShareLinkMainViewModel from services in the locator. It
 * starts that view model's asynchronous load without waiting and makes it the DataContext. Reload
 * lets a caller reuse an open window for a different share request and returns the same instance
 * for chaining.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ShareLinkWindow.xaml
    /// </summary>
    public partial class ShareLinkWindow : BaseWindow
    {
        public ShareLinkWindow(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            InitializeComponent();
            Load(sendType, shareActionType, parentFolder, itemsToShare);
        }

        /// <summary>
        /// Swaps in a new view model instead of updating the current one, so nothing held by the
        /// previous view model stays bound to the window.
        /// </summary>
        public ShareLinkWindow Reload(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            Load(sendType, shareActionType, parentFolder, itemsToShare);
            return this;
        }

        protected override AnalyticsPage Page => AnalyticsPage.ShareLink;

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

        private void Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            DataContext = GetViewModel(sendType, shareActionType, parentFolder, itemsToShare);
        }

        private ShareLinkMainViewModel GetViewModel(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            var serviceLocator = Ioc.ServiceLocator;

            var vm = new ShareLinkMainViewModel(
                    serviceLocator.GetInstance<MeldaRix.Client.Services.IAppService>(),
                    serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                    serviceLocator.GetInstance<MeldaRix.Client.Core.Services.IUIDispatcherService>(),
                    serviceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>(),
                    serviceLocator.GetInstance<IItemShareService>(),
                    serviceLocator.GetInstance<MeldaRix.Client.Core.Services.IClipboardService>(),
                    serviceLocator.GetInstance<ILogger>());

            // The load task is not awaited, so the view model is returned and bound before its
            // data has finished loading.
            vm.Load(sendType, shareActionType, parentFolder, itemsToShare).Forget();

            return vm;
        }
    }
}

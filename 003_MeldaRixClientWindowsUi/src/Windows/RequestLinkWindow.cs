/*
 * Hosts the share-link and request-link view. Each load builds a new RequestLinkMainViewModel from
 * services resolved through the locator and makes it the DataContext. Reload runs the same load on
 * an existing window and returns that window, so the caller can reuse one instance for a different
 * folder or action.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Controls.Request;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class RequestLinkWindow
    {
        public RequestLinkWindow(SendType sendType, ShareActionType shareActionType, Folder parentFolder)
        {
            InitializeComponent();

            Load(sendType, shareActionType, parentFolder);
        }
        
        public RequestLinkWindow Reload(SendType sendType, ShareActionType shareActionType, Folder parentFolder)
        {
            Load(sendType, shareActionType, parentFolder);
            // Returning the same instance lets a caller chain Reload with a call such as Show.
            return this;
        }

        protected override AnalyticsPage Page => AnalyticsPage.ShareLink;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        private void Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder)
        {
            // The previous view model is replaced outright, so bindings move to the new one.
            DataContext = GetViewModel(sendType, shareActionType, parentFolder);
        }

        private RequestLinkMainViewModel GetViewModel(SendType sendType, ShareActionType shareActionType,
            Folder parentFolder)
        {

            var serviceResolver = Ioc.ServiceLocator;
            var viewModel = new RequestLinkMainViewModel(
                serviceResolver.GetInstance<MeldaRix.Client.Services.IAppService>(),
                serviceResolver.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceResolver.GetInstance<Core.Services.IUIDispatcherService>(),
                serviceResolver.GetInstance<MeldaRix.Client.Services.IIdentityService>(),
                serviceResolver.GetInstance<Ui.Services.Share.IItemShareService>(),
                serviceResolver.GetInstance<Core.Services.IClipboardService>(),
                serviceResolver.GetInstance<Api.Client.Logging.ILogger>());

            // The asynchronous load is started but not awaited, so the view model becomes the
            // DataContext before its data has finished loading.
            viewModel.Load(sendType, shareActionType, parentFolder).Forget();

            return viewModel;
        }
    }
}

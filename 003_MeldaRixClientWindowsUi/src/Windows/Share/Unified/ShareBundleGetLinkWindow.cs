using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// One link for several items: the items, the link made for them and the button that copies
    /// it. Shown as a dialog, it keeps the parent folder and the items it was given.
    /// </summary>
    public class ShareBundleGetLinkWindow : ShareWindow
    {
        private readonly Grid layoutRoot = new Grid();

        public ShareBundleGetLinkWindow(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, IAddMoreItemsActions addMoreItemsActions, bool isDialog = false)
        {
            Width = 480;
            SizeToContent = SizeToContent.Height;

            var serviceLocator = Ioc.ServiceLocator;
            var viewModel = new ShareBundleGetLinkWindowViewModel(serviceLocator.GetInstance<Client.Services.IAppService>(),
                serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceLocator.GetInstance<Core.Services.IUIDispatcherService>(),
                serviceLocator.GetInstance<Client.Services.IIdentityService>(),
                serviceLocator.GetInstance<Services.Share.IItemShareService>(),
                serviceLocator.GetInstance<Core.Services.IClipboardService>(),
                serviceLocator.GetInstance<Api.Client.Logging.ILogger>(),
                serviceLocator.GetInstance<Cbfs.Transfer.Services.ITransferQueue>(),
                serviceLocator.GetInstance<Cbfs.Services.IInternalActionService>(),
                serviceLocator.GetInstance<Client.Services.Capabilities.ICapabilityService>(),
                serviceLocator.GetInstance<Cbfs.Helpers.IVelvaNoRegistryWrapper>());
            DataContext = viewModel;

            var itemsList = new ListBox { DisplayMemberPath = nameof(Item.Name), MaxHeight = 320 };
            itemsList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ShareBundleLinkControlViewModel.ItemsToShare"));

            var listButtons = ItemListButtons(viewModel.ShareBundleLinkControlViewModel.FileListViewModel, "ShareBundleLinkControlViewModel.FileListViewModel");
            listButtons.Margin = new Thickness(0, 8, 0, 0);

            var linkTextBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
            linkTextBox.SetBinding(TextBox.TextProperty, new Binding("ShareBundleLinkControlViewModel.BundleLinkControlViewModel.ShareLinkUrl") { Mode = BindingMode.OneWay });
            var errorTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            errorTextBlock.SetBinding(TextBlock.TextProperty, new Binding("ShareBundleLinkControlViewModel.BundleLinkControlViewModel.ShareLinkError"));
            var copyButton = new BetterButton { Content = AppResources.Action_GetShareLink, HorizontalAlignment = HorizontalAlignment.Right };
            copyButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("ShareBundleLinkControlViewModel.BundleLinkControlViewModel.CopyLinkCommand"));

            var layout = new StackPanel { Margin = new Thickness(20) };
            layout.Children.Add(itemsList);
            layout.Children.Add(listButtons);
            layout.Children.Add(linkTextBox);
            layout.Children.Add(errorTextBlock);
            layout.Children.Add(copyButton);
            layoutRoot.Children.Add(layout);
            Content = layoutRoot;

            viewModel.Load(sendType, parentFolder, itemsToShare, isDialog, addMoreItemsActions).Forget();
            BindChangeToSingleShareWindowEvent(false);
        }

        protected override Grid BaseLayoutRoot => layoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.ShareLink;
    }
}

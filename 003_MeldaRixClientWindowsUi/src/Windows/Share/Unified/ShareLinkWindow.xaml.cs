/*
 * Drives the single-link share window. It builds the view model from the service locator and hands
 * it the share arguments to load. When the view model reports that the shared items changed, it
 * swaps to a bundle window at the same screen position. The window's height follows its content
 * through a small flag cycle: after the content renders, and after each reported layout change of
 * the get-link control, the height is fitted to the content and MinHeight is then pinned to the
 * result. Closing unhooks the view model's event and resets the view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Controls.Share;
using MeldaRix.Client.Windows.Ui.Controls.Share.Unified;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using Logging = MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for ShareLinkWindow.xaml
    /// </summary>
    public partial class ShareLinkWindow
    {
        /// <summary>
        /// Set after the first render; layout changes reported before that are ignored because
        /// ContentRendered already fits the height.
        /// </summary>
        private bool isContentRendered;
        private bool controlLayoutChanged;
        /// <summary>
        /// Raised by ResizeToContent and consumed by the next SizeChanged, so only size changes
        /// caused by fitting update MinHeight.
        /// </summary>
        private bool resizingToContent;
        private bool showSendEmailOption;

        #region Constructors
        public ShareLinkWindow(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
        {
            // The view model is in place before InitializeComponent, so XAML bindings resolve
            // against it from the start, and the items-changed handler is hooked before loading
            // begins.
            LoadDataContext();
            InitializeComponent();
            Closed += ShareLinkWindow_Closed;
            // Loading is started without being awaited, so the constructor returns while the view
            // model is still loading.
            LoadInit((ShareLinkWindowViewModel)DataContext, sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption);
        }
        #endregion

        #region Private methods
        private void ShareLinkWindow_Closed(object sender, EventArgs e)
        {
            if (DataContext is ShareLinkWindowViewModel shareLinkWindowViewModel)
            {
                // Unhooks itself and the items handler, so the view model's event no longer
                // references this closed window.
                Closed -= ShareLinkWindow_Closed;
                shareLinkWindowViewModel.ItemsToShareChanged -= ViewModel_ItemsToShareChanged;
                shareLinkWindowViewModel.Reset();
            }
        }

        /// <summary>
        /// Reuses this window and its view model for new share arguments and returns the window so
        /// the caller can show it directly.
        /// </summary>
        public ShareLinkWindow Reload(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
        {
            LoadInit((ShareLinkWindowViewModel)this.DataContext, sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption);
            return this;
        }

        protected override AnalyticsPage Page => AnalyticsPage.ShareLink;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        private void LoadDataContext()
        {
            var vm = GetViewModel();
            vm.ItemsToShareChanged += ViewModel_ItemsToShareChanged;
            DataContext = vm;
        }

        private ShareLinkWindowViewModel GetViewModel()
        {
            var serviceLocator = Ioc.ServiceLocator;

            // ShowEmailDialog is passed as a callback, so the view model can open the email dialog
            // owned by this window.
            return new ShareLinkWindowViewModel(serviceLocator.GetInstance<Client.Services.IAppService>(),
                serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceLocator.GetInstance<Core.Services.IUIDispatcherService>(),
                serviceLocator.GetInstance<Client.Services.IIdentityService>(),
                serviceLocator.GetInstance<IItemShareService>(),
                serviceLocator.GetInstance<Core.Services.IClipboardService>(),
                serviceLocator.GetInstance<Util.Clock.IClock>(),
                serviceLocator.GetInstance<Cbfs.Helpers.IVelvaNoRegistryWrapper>(),
                serviceLocator.GetInstance<Api.Client.Logging.ILogger>(),
                serviceLocator.GetInstance<Cbfs.Transfer.Services.ITransferQueue>(),
                serviceLocator.GetInstance<Cbfs.Services.IInternalActionService>(),
                serviceLocator.GetInstance<Client.Services.Capabilities.ICapabilityService>(),
                ShowEmailDialog);
        }

        private void LoadInit(ShareLinkWindowViewModel shareLinkWindowViewModel, SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
        {
            // Stored because ViewModel_ItemsToShareChanged reads it later to choose which bundle
            // window replaces this one.
            this.showSendEmailOption = showSendEmailOption;
            shareLinkWindowViewModel?.LoadAsync(sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption).Forget();
        }

        private void ViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            ShareWindow shareWindow;

            // Without the email option the items move to ShareBundleGetLinkWindow, otherwise to
            // ShareBundleWindow.
            if (!showSendEmailOption)
            {
                shareWindow = new ShareBundleGetLinkWindow(e.SendType, e.ParentFolder, e.NewItems, e.AddMoreItemsActions);
            }
            else
            {
                shareWindow = new ShareBundleWindow(e.SendType, e.ParentFolder, e.NewItems, e.AddMoreItemsActions);
            }

            shareWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            // ManuallyPositioning stays true while Show sizes the new window, so its render-size
            // handler does not move Top away from the copied position; it is cleared afterwards so
            // later height changes recentre the window.
            shareWindow.ManuallyPositioning = true;
            shareWindow.Left = this.Left;
            shareWindow.Top = this.Top;
            shareWindow.Show();
            shareWindow.ManuallyPositioning = false;
            // Closing raises Closed, which unhooks and resets this window's view model.
            Close();
        }

        /// <summary>
        /// Resizes the window height to fit the content.
        /// </summary>
        private void ResizeToContent()
        {
            resizingToContent = true;
            // MinHeight drops to 0 first, because a previously pinned minimum would otherwise stop
            // the window from shrinking to a smaller content height.
            MinHeight = 0;
            SizeToContent = SizeToContent.Height;
        }

        private void ShareWindow_ContentRendered(object sender, EventArgs e)
        {
            ResizeToContent();
            isContentRendered = true;
        }

        // Two options to track the layout change of get link control: 
        // One is to handle the LayoutUpdated event of the get link control, but this event may be raised frequently; 
        // the other is to handle the change events of the child controls of the get link control and let the child controls raise the events when their layout changes. 
        // We choose the second option.
        private void GetLinkControl_SubControlsLayoutChanged(object sender, EventArgs e)
        {
            // Only marks the change; the resize waits for the next LayoutUpdated, so it runs once
            // per reported change instead of on every layout pass.
            if (!isContentRendered) return;
            this.controlLayoutChanged = true;
        }

        private void GetLinkControl_LayoutUpdated(object sender, EventArgs e)
        {
            if (!controlLayoutChanged) return;
            // Cleared before resizing, because the resize itself causes further LayoutUpdated
            // events that must not resize again.
            controlLayoutChanged = false;
            ResizeToContent();
        }

        private void ShareWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!resizingToContent) return;
            resizingToContent = false;
            // Pins the fitted height as the minimum, so the user can enlarge the window but not
            // shrink it below its content.
            MinHeight = this.ActualHeight;
        }
        #endregion
    }
}

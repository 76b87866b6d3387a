/*
 * Hosts the share control for a set of selected items and binds it to a freshly keyed
 * SendExternalFilesViewModel. The constructor picks a send type from the items, then starts the
 * control's initialization and the view model load without awaiting either. When the view model
 * raises ItemsUploaded, the window saves the message options and closes. Closing unsubscribes,
 * unregisters the keyed view model and resets it and the address book view model.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Controls.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ShareWindow.xaml
    /// </summary>
    public partial class ShareWindow : BaseWindow
    {
        private readonly SendType sendType;

        public ShareWindow(IEnumerable<Item> selectedItems, ShareActionType actionType)
        {
            // Closing is hooked before the design-mode return, so cleanup is attached in every
            // case.
            this.Closing += this.ShareWindow_Closing;

            this.InitializeComponent();

            if (this.IsInDesignMode)
            {
                return;
            }

            this.Name = nameof(ShareWindow);

            // If every item is a File the type is SendFile; a single non-file item makes it
            // SendMixed. An empty selection passes All and gives SendFile.
            this.sendType = GetSendType(selectedItems);

            // This and LoadViewModel run concurrently, with no order between them.
            this.ShareControl.Initialize(this.sendType, false).Forget();

            this.NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction,
                                    string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));

            this.LoadViewModel(selectedItems, actionType).Forget();
        }

        private SendType GetSendType(IEnumerable<Item> selectedItems)
        {
            if (selectedItems.All(i => i is MeldaRix.Api.Client.Models.File))
            {
                return SendType.SendFile;
            }

            return SendType.SendMixed;
        }

        private async System.Threading.Tasks.Task LoadViewModel(
            IEnumerable<Item> selectedItems, ShareActionType actionType, Folder parentFolder = null)
        {
            // A new GUID key gives each window its own view model instance, and the same key is
            // used to unregister it on closing.
            string vmKey = Guid.NewGuid().ToString();

            // The view model becomes the DataContext before loading, so Closing can see it even if
            // the load has not finished.
            this.ViewModel = ServiceLocator.Current.GetInstance<SendExternalFilesViewModel>(vmKey);
            await this.ViewModel.LoadAsync(vmKey, selectedItems.ToList(), parentFolder, actionType);
            // The handler is attached only after LoadAsync completes.
            this.ViewModel.ItemsUploaded += this.ViewModel_ItemsUploaded;
            this.ViewModel.IsVisible = true;
        }

        private void ViewModel_ItemsUploaded(object sender, bool success)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(async () =>
            {
                //Only close window if successful upload(auto-close), or if it is a user initiated successful upload
                //this allows users to write a message if they have unsupported view only file types
                if (success || !this.ViewModel.HasUnsupportedViewOnlyFileTypes)
                {
                    // The message options are saved before Close.
                    await this.ShareControl.MessageOptionsOverlay.MessageOptions.SaveAsync();
                    this.Close();
                }
            });
        }

        private void ShareWindow_Closing(object sender, CancelEventArgs e)
        {
            if (this.ViewModel != null)
            {
                this.ViewModel.ItemsUploaded -= this.ViewModel_ItemsUploaded;
                // A null key skips unregistering but still resets the view model.
                if (this.ViewModel.Key != null)
                {
                    Ioc.ViewModelService.Unregister<SendExternalFilesViewModel>(this.ViewModel.Key);
                }
                this.ViewModel.Reset();
            }
            // The address book view model is fetched without a key and reset on every close.
            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();
        }

        /// <summary>
        /// Replaces the files being considered for "share" with the provided list
        /// </summary>
        /// <param name="newItems"></param>
        public void ReplaceExistingItems(IEnumerable<Item> newItems)
        {
            // Needs the view model set by LoadViewModel; the list is materialized before it is
            // passed on.
            this.ViewModel.ReplaceExistingItems(newItems.ToList());
        }

        protected SendExternalFilesViewModel ViewModel
        {
            // Returns null while the DataContext is unset or holds another type.
            get { return this.DataContext as SendExternalFilesViewModel; }
            set { this.DataContext = value; }
        }

        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.Send;
            }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }
    }
}

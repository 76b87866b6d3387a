using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// Base of the unified share view models: the items being shared, and the request to hand over
    /// to the single-item share window that the window showing this view model acts on.
    /// </summary>
    public abstract class ShareViewModelBase : SFViewModelBase
    {
        private IList<Item> itemsToShare;

        protected ShareViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// Raised when the share has come down to one item that the single-item window can show.
        /// </summary>
        public event EventHandler<ItemsShareChangedEventArgs> ChangeToSingleShareWindow;

        public IList<Item> ItemsToShare
        {
            get { return this.itemsToShare; }
            set
            {
                if (this.itemsToShare == value)
                {
                    return;
                }

                this.itemsToShare = value;
                this.OnPropertyChanged(nameof(ItemsToShare));
            }
        }

        /// <summary>
        /// Handed to the child view models, so that their work marks this view model busy.
        /// </summary>
        public void SetBusy(bool isBusy)
        {
            this.IsBusy = isBusy;
        }

        /// <summary>
        /// The folder the items are in: the parent of the first item, or null when there is no item
        /// or its parent is not a folder.
        /// </summary>
        protected Folder GetParentFolderForItems(IList<Item> items)
        {
            return items?.FirstOrDefault()?.Parent as Folder;
        }

        protected void OnChangeToSingleShareWindow(ItemsShareChangedEventArgs e)
        {
            this.ChangeToSingleShareWindow?.Invoke(this, e);
        }
    }
}

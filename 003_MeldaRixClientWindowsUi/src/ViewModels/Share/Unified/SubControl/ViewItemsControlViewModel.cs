/*
 * Shows the items being shared as a sorted list of file item view models and lets the user remove
 * entries. Load rebuilds the list, and the delete command removes one entry. The
 * collection-changed handler turns each removal into an ItemsDeleted event carrying the underlying
 * items. It also refreshes the read-only flag and the singular or plural label. Cleanup detaches
 * that handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ViewItemsControlViewModel : ScrollingViewModelBase
    {
        #region Fields
        private ObservableCollection<FileItemViewModel> itemsList = new ObservableCollection<FileItemViewModel>();
        private RelayCommand<FileItemViewModel> deleteCommand;
        private bool isReadOnly;
        #endregion

        #region Properties

        public ObservableCollection<FileItemViewModel> ItemsList
        {
            get => itemsList;
            private set
            {
                if (itemsList != value)
                {
                    itemsList = value;
                    OnPropertyChanged(nameof(ItemsLabelText));
                    OnPropertyChanged(nameof(ItemsList));
                }
            }
        }

        public RelayCommand<FileItemViewModel> DeleteCommand
        {
            get => deleteCommand;
            private set
            {
                if (deleteCommand != value)
                {
                    deleteCommand = value;
                    OnPropertyChanged(nameof(DeleteCommand));
                }
            }
        }
        #endregion

        public ViewItemsControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            DeleteCommand = new RelayCommand<FileItemViewModel>(ExecuteDeleteCommand);
            // Subscribes to the collection created with the field, and Cleanup removes this same
            // handler.
            this.ItemsList.CollectionChanged += this.ItemsList_CollectionChanged;
        }

        public override void Cleanup()
        {
            this.ItemsList.CollectionChanged -= this.ItemsList_CollectionChanged;
            base.Cleanup();
        }

        #region Methods

        public event EventHandler<ItemsDeletedEventArgs> ItemsDeleted;

        public void Load(IList<Item> items, bool isReadOnly)
        {
            // Clear raises a Reset notification, not Remove, so a reload refreshes the label and
            // the read-only state without raising ItemsDeleted.
            this.ItemsList.Clear();

            // Items are ordered by FileName before wrapping, so the displayed order does not
            // depend on the order passed in.
            foreach (var item in items.OrderBy(x => x.FileName))
            {
                var fileItem = new FileItemViewModel(AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService);
                fileItem.SetItemInfo(item, false, isExternalLink: true);
                this.ItemsList.Add(fileItem);
            }
            // Set after the list is filled, because the getter also depends on the item count.
            IsReadOnly = isReadOnly;
        }

        #endregion

        #region Command Execution

        private void ExecuteDeleteCommand(FileItemViewModel fileItem)
        {
            this.ItemsList.Remove(fileItem);
        }

        #endregion

        #region Events
        public bool IsReadOnly
        {
            // Also true with fewer than two items, so a list of one item or none reads as
            // read-only even when the flag is false. For example, three items loaded with the flag
            // false give false, and deleting two of them flips the value to true.
            get => isReadOnly || this.ItemsList.Count < 2;
            private set
            {
                Set(nameof(IsReadOnly), ref isReadOnly, value);
            }
        }
        public string ItemsLabelText => this.ItemsList.Count > 1 ? AppResources.Label_Items : AppResources.Label_Item;

        private void ItemsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Both properties are computed from the count, so they are announced again on every
            // collection change.
            this.OnPropertyChanged(nameof(this.IsReadOnly));
            this.OnPropertyChanged(nameof(this.ItemsLabelText));

            // Only removals produce ItemsDeleted. Adds and the Reset from Clear do not.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                var deletedItems = new List<Item>();
                foreach (var oldItem in e.OldItems)
                {
                    // Each removed view model is mapped back to its Item, so listeners receive
                    // model objects rather than UI wrappers.
                    if (oldItem is FileItemViewModel deletedItem)
                    {
                        deletedItems.Add(deletedItem.FileItem);
                    }
                }
                this.ItemsDeleted?.Invoke(this, new ItemsDeletedEventArgs { RemovedItems = deletedItems });
            }
        }
        #endregion
    }
}

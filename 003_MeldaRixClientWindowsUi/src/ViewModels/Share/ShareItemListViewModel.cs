/*
 * View model for the list of items being shared: it holds the selected items in an observable
 * collection and exposes option flags and commands for the view to bind to. The constructor
 * creates the clear-all and add-more commands and the empty collection, so Load can be called
 * right after construction. Load refills the collection and sets the three option flags from the
 * share action type and from whether the current user has the CanUseFileBox role. Property setters
 * raise a change notification only when the value actually differs from the stored one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share
{
    public class ShareItemListViewModel : SFViewModelBase
    {
        private bool showClearAllOption;

        private bool showAddMoreItemsOption;

        private bool removeItemOption;

        private RelayCommand clearAllItemsCommand;

        private RelayCommand addMoreItemsCommand;

        /// <summary>
        /// Created once in the constructor. Load clears and refills this same instance, so a view
        /// bound to it sees item-level changes rather than a new collection.
        /// </summary>
        private ObservableCollection<Item> selectedItems;

        private RelayCommand removeItemCommand;

        /// <summary>
        /// Only Load changes this flag, through the private setter.
        /// </summary>
        public bool ShowClearAllOption
        {
            get
            {
                return this.showClearAllOption;
            }

            private set
            {
                // Returning early on an equal value keeps repeated Load calls from raising
                // PropertyChanged when nothing changed.
                if (this.showClearAllOption == value)
                {
                    return;
                }

                this.showClearAllOption = value;
                this.OnPropertyChanged(() => ShowClearAllOption);
            }
        }

        public bool ShowAddMoreItemsOption
        {
            get
            {
                return this.showAddMoreItemsOption;
            }

            private set
            {
                if (this.showAddMoreItemsOption == value)
                {
                    return;
                }

                this.showAddMoreItemsOption = value;
                this.OnPropertyChanged(() => ShowAddMoreItemsOption);
            }
        }

        public bool RemoveItemOption
        {
            get
            {
                return this.removeItemOption;
            }

            private set
            {
                if (this.removeItemOption == value)
                {
                    return;
                }

                this.removeItemOption = value;
                this.OnPropertyChanged(() => RemoveItemOption);
            }
        }

        public RelayCommand ClearAllItemsCommand
        {
            get
            {
                return this.clearAllItemsCommand;
            }

            private set
            {
                if (this.clearAllItemsCommand != value)
                {
                    this.clearAllItemsCommand = value;
                    this.OnPropertyChanged(() => ClearAllItemsCommand);
                }
            }
        }

        public RelayCommand AddMoreItemsCommand
        {
            get
            {
                return this.addMoreItemsCommand;
            }

            private set
            {
                if (this.addMoreItemsCommand != value)
                {
                    this.addMoreItemsCommand = value;
                    this.OnPropertyChanged(() => AddMoreItemsCommand);
                }
            }
        }

        /// <summary>
        /// The setter is private and only the constructor assigns it; later updates go through the
        /// collection itself.
        /// </summary>
        public ObservableCollection<Item> SelectedItems
        {
            get
            {
                return this.selectedItems;
            }

            private set
            {
                if (this.selectedItems != value)
                {
                    this.selectedItems = value;
                    this.OnPropertyChanged(() => SelectedItems);
                }
            }
        }

        /// <summary>
        /// Unlike the other commands, this one has a public setter and is not created by this
        /// class's constructor.
        /// </summary>
        public RelayCommand RemoveItemCommand
        {
            get
            {
                return this.removeItemCommand;
            }

            set
            {
                if (this.removeItemCommand != value)
                {
                    this.removeItemCommand = value;
                    this.OnPropertyChanged(() => RemoveItemCommand);
                }
            }
        }

        public ShareItemListViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.ClearAllItemsCommand = new RelayCommand(ExecuteClearAllItemsCommand);
            this.AddMoreItemsCommand = new RelayCommand(ExecuteAddMoreItemsCommand);
            this.SelectedItems = new ObservableCollection<Item>();
        }

        /// <summary>
        /// Clearing first makes repeated calls replace the list rather than append to it, and an
        /// empty sequence leaves it empty. If itemsToShare is null, the foreach throws after the
        /// list has already been cleared.
        /// </summary>
        public void Load(IEnumerable<Item> itemsToShare, ShareActionType shareActionType)
        {
            this.SelectedItems.Clear();

            foreach(var item in itemsToShare)
            {
                this.SelectedItems.Add(item);
            }

            // Only ShareActionType.Link counts here. For Link all three flags become false. For
            // any other type, clear-all and remove are shown, and add-more is shown only when
            // HasFileBox is true.
            bool isRequestOrLinkShare = shareActionType == ShareActionType.Link;
            this.ShowClearAllOption = !isRequestOrLinkShare;
            this.ShowAddMoreItemsOption = !isRequestOrLinkShare && this.HasFileBox();
            this.RemoveItemOption = !isRequestOrLinkShare;
        }

        /// <summary>
        /// A null Roles list is treated as having no roles, so this returns false instead of
        /// throwing.
        /// </summary>
        private bool HasFileBox()
        {
            var roles = IdentityService.AppUser.Roles;
            if (roles != null)
            {
               return roles.Any(x => x == UserRole.CanUseFileBox);
            }
            else
            {
                return false;
            }
        }

        private void ExecuteClearAllItemsCommand()
        {
        }
        private void ExecuteAddMoreItemsCommand()
        {
        }
    }
}

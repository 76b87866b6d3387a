/*
 * Backs the list of items chosen for sharing. Load fills the collection and sets three flags that
 * decide whether the clear-all, add-more and per-item remove options appear. Each property setter
 * raises a change notification only when the value actually changes, and every property except
 * RemoveItemCommand can be set only inside the class. The collection instance is created once in
 * the constructor and then refilled in place, so bindings to SelectedItems stay attached.
 */
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Extensions;
using MeldaRix.Client.Messages;
using MeldaRix.Client.Services;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share
{
    public class ShareItemListViewModel : SFViewModelBase
    {
        #region Properties

        private bool showClearAllOption;
        public bool ShowClearAllOption
        {
            get => showClearAllOption;

            private set
            {
                if (showClearAllOption == value)
                {
                    return;
                }

                showClearAllOption = value;
                OnPropertyChanged(nameof(ShowClearAllOption));
            }
        }

        private bool showAddMoreItemsOption;
        public bool ShowAddMoreItemsOption
        {
            get => showAddMoreItemsOption;

            private set
            {
                if (showAddMoreItemsOption == value)
                {
                    return;
                }

                showAddMoreItemsOption = value;
                OnPropertyChanged(nameof(ShowAddMoreItemsOption));
            }
        }

        private bool removeItemOption;
        public bool RemoveItemOption
        {
            get => removeItemOption;

            private set
            {
                if (removeItemOption == value)
                {
                    return;
                }

                removeItemOption = value;
                OnPropertyChanged(nameof(RemoveItemOption));
            }
        }

        private RelayCommand clearAllItemsCommand;
        public RelayCommand ClearAllItemsCommand
        {
            get => clearAllItemsCommand;

            private set
            {
                if (clearAllItemsCommand == value)
                {
                    return;
                }

                clearAllItemsCommand = value;
                OnPropertyChanged(nameof(ClearAllItemsCommand));
            }
        }

        private RelayCommand addMoreItemsCommand;
        public RelayCommand AddMoreItemsCommand
        {
            get => addMoreItemsCommand;

            private set
            {
                if (addMoreItemsCommand == value)
                {
                    return;
                }

                addMoreItemsCommand = value;
                OnPropertyChanged(nameof(AddMoreItemsCommand));
            }
        }

        private ObservableCollection<Item> selectedItems;
        public ObservableCollection<Item> SelectedItems
        {
            get => selectedItems;

            private set
            {
                if (selectedItems == value)
                {
                    return;
                }

                selectedItems = value;
                OnPropertyChanged(nameof(SelectedItems));
            }
        }

        private RelayCommand removeItemCommand;
        public RelayCommand RemoveItemCommand
        {
            get => removeItemCommand;

            // Unlike the other properties, this setter is public, so outside code supplies the
            // remove command.
            set
            {
                if (removeItemCommand == value)
                {
                    return;
                }

                removeItemCommand = value;
                OnPropertyChanged(nameof(RemoveItemCommand));
            }
        }

        #endregion

        /// <summary>
        /// The commands and the empty collection are created here, so Load can be called right
        /// after construction without null checks.
        /// </summary>
        public ShareItemListViewModel(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ClearAllItemsCommand = new RelayCommand(ExecuteClearAllItemsCommand);
            AddMoreItemsCommand = new RelayCommand(ExecuteAddMoreItemsCommand);
            SelectedItems = new ObservableCollection<Item>();
        }

        /// <summary>
        /// Replaces the list contents and recomputes the flags. Example: for ShareActionType.Link
        /// all three flags become false. For any other type, ShowClearAllOption and
        /// RemoveItemOption become true, and ShowAddMoreItemsOption is true only if the user holds
        /// the CanUseFileBox role.
        /// </summary>
        public void Load(IEnumerable<Item> itemsToShare, ShareActionType shareActionType)
        {
            // Clear and Add act on the same instance rather than assigning a new collection, since
            // the setter is private and the view keeps listening to this instance; it receives a
            // reset and then one add notification per item.
            SelectedItems.Clear();
            foreach (var item in itemsToShare)
            {
                SelectedItems.Add(item);
            }

            // A link share hides every editing option, whatever roles the user has.
            var isShareLinkEnableAction = shareActionType == ShareActionType.Link;
            ShowClearAllOption = !isShareLinkEnableAction;
            ShowAddMoreItemsOption = !isShareLinkEnableAction && HasFileBox();
            RemoveItemOption = !isShareLinkEnableAction;
        }

        /// <summary>
        /// True only when the current user's role list contains CanUseFileBox; a null role list
        /// counts as false instead of throwing.
        /// </summary>
        private bool HasFileBox()
        {
            var roles = IdentityService.AppUser.Roles;

            return roles?.Any(x => x == UserRole.CanUseFileBox) ?? false;
        }

        private void ExecuteClearAllItemsCommand()
        {
        }

        private void ExecuteAddMoreItemsCommand()
        {
        }
    }
}

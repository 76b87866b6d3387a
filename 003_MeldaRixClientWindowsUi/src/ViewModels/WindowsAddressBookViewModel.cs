/*
 * Drives a Windows address book that shows one of three lists: personal contacts, shared contacts
 * or distribution groups. SwitchAddressBookAsync makes the chosen type current, fills the dropdown
 * with the other two types, loads the matching list on first use and points CurrentCollection at
 * it. LoadAsync starts with the personal list. Reset clears the current list and the filter
 * results on top of the base reset.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class WindowsAddressBookViewModel : AddressBookViewModel
    {
        public ObservableCollection<AddressBookDropdownItem> AddressBooks { get; } =
            new ObservableCollection<AddressBookDropdownItem>();

        /// <summary>
        /// The three dropdown entries are created once per view model, so AddressBooks and
        /// SelectedAddressBook hold these same instances, and the reference comparison in the
        /// SelectedAddressBook setter sees them as the same object.
        /// </summary>
        private AddressBookDropdownItem[] AvailableAddressBooks { get; } =
            new AddressBookDropdownItem[]
            {
                new AddressBookDropdownItem(AddressListType.Personal, AppResources.AddressBook_Personal),
                new AddressBookDropdownItem(AddressListType.Shared, AppResources.AddressBook_Shared),
                new AddressBookDropdownItem(AddressListType.Group, AppResources.AddressBook_Groups)
            };

        public WindowsAddressBookViewModel(
            IAppService appService,
            IMessenger messenger,
            IContactService contactService,
            IViewModelService vmService, 
            IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, contactService, vmService, dispatcherService, identityService)
        {
            // ContactService is resolved from the service locator rather than taken from the
            // contactService argument.
            ContactService = ServiceLocator.Current.GetInstance<IContactService>();
        }

        public IContactService ContactService { get; }

        private AddressBookDropdownItem selectedAddressBook;

        public AddressBookDropdownItem SelectedAddressBook
        {
            get => selectedAddressBook;
            set
            {
                // Notifies only when a different entry is set. The comparison is by reference,
                // since AddressBookDropdownItem does not override equality.
                if (selectedAddressBook != value)
                {
                    selectedAddressBook = value;
                    OnPropertyChanged(nameof(SelectedAddressBook));
                }
            }
        }

        public Task LoadAsync()
        {
            return SwitchAddressBookAsync(AddressListType.Personal);
        }

        public async Task SwitchAddressBookAsync(AddressListType type)
        {
            IsBusy = true;
            // The dropdown lists only the other types. Switching to Shared leaves Personal and
            // Groups in AddressBooks and makes Shared the selected entry.
            AddressBooks.SyncWith(AvailableAddressBooks.Where(i => i.AddressBookType != type));
            SelectedAddressBook = AvailableAddressBooks.FirstOrDefault(i => i.AddressBookType == type);

            switch (type)
            {
                case AddressListType.Personal:
                    // Each list is fetched only while it is null or empty. Switching back reuses a
                    // loaded list, but an empty list is fetched again on every switch.
                    if (PersonalContacts.IsNullOrEmpty())
                    {
                        await ExecuteLoadPersonalContactsAsync(default);                        
                    }
                    CurrentCollection = PersonalContacts;
                    break;
                case AddressListType.Shared:
                    if (SharedContacts.IsNullOrEmpty())
                    {
                        await ExecuteLoadSharedContactsAsync(default);
                    }
                    CurrentCollection = SharedContacts;
                    break;
                case AddressListType.Group:
                    if (DistributionGroups.IsNullOrEmpty())
                    {
                        await ExecuteLoadDistributionGroupsAsync(default);
                    }
                    CurrentCollection = DistributionGroups;
                    break;
                // Any other type clears the collection currently shown.
                default:
                    CurrentCollection.Clear();
                    break;
            }
            IsBusy = false;
        }

        public override void Reset()
        {
            base.Reset();

            // With CurrentCollection dropped, the next LoadAsync or switch sets it again.
            CurrentCollection = null;
            FilterResults.Clear();
        }
    }

    /// <summary>
    /// Pairs an address list type with the display name shown in the dropdown.
    /// </summary>
    public class AddressBookDropdownItem
    {
        public AddressListType AddressBookType { get; }

        public string Name { get; }

        public AddressBookDropdownItem(AddressListType type, string name)
        {
            AddressBookType = type;
            Name = name;
        }
    }
}

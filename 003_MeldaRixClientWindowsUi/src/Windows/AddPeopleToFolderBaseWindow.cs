using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Base of the windows that add people to a folder: it loads the folder's add-people view
    /// model, takes in the people created in the window's new-user overlay and closes once they
    /// were added; creating a new user is left to the window.
    /// </summary>
    public abstract class AddPeopleToFolderBaseWindow : BaseWindow
    {
        protected AddPeopleToFolderBaseWindow()
        {
            CreateNewUserCommand = new RelayCommand(ExecuteCreateNewUserCommand);
        }

        public AddToFolderViewModel ViewModel
        {
            get { return DataContext as AddToFolderViewModel; }
            private set { DataContext = value; }
        }

        /// <summary>
        /// The folder people are added to.
        /// </summary>
        public SfWindowsItemViewModel ItemToManage { get; private set; }

        public ICommand CreateNewUserCommand { get; }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.AddUser; }
        }

        public Task LoadAsync(SfWindowsItemViewModel folderToManage)
        {
            ItemToManage = folderToManage;

            var serviceLocator = Ioc.ServiceLocator;
            ViewModel = new AddToFolderViewModel(serviceLocator.GetInstance<IAppService>(),
                serviceLocator.GetInstance<IMessenger>(),
                serviceLocator.GetInstance<IUIDispatcherService>(),
                serviceLocator.GetInstance<IIdentityService>())
            {
                Parent = folderToManage.Folder
            };

            return Task.CompletedTask;
        }

        protected abstract void ExecuteCreateNewUserCommand();

        /// <summary>
        /// The window has done its work once the people were added to its folder.
        /// </summary>
        protected override void RegisterMessages()
        {
            Ioc.Messenger.Register<AddToFolderCompleteMessage>(this, message => Dispatcher.Invoke(() =>
            {
                if (ViewModel != null && message.Folders.Contains(ViewModel.Parent))
                {
                    Close();
                }
            }));
        }

        /// <summary>
        /// A person created in the new-user overlay joins the people to add once the overlay hides.
        /// </summary>
        protected void AddCreatedUser(CreateUserOverlayControl createUserOverlay)
        {
            if (createUserOverlay.DataContext is ContactViewModel contact && contact.IsSelected)
            {
                ViewModel.Contacts.Add(contact);
            }
        }
    }
}

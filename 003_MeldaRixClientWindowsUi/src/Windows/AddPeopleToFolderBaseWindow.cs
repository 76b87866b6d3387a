using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Base of the windows that add people to a folder: it loads the folder's add-people view
    /// model and leaves creating a new user to the window.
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
    }
}

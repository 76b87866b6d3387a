using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// An entry of a dashboard list (a recent file, a finished transfer, an error): the item it
    /// shows, where the item is on the drive, and the menu of actions offered for it.
    /// </summary>
    public abstract class DashboardItemViewModel : SFViewModelBase
    {
        /// <summary>
        /// Every entry is built with the same services; the path resolver and logger are used by
        /// the kinds of entry that resolve their item's path.
        /// </summary>
        protected DashboardItemViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IPathResolver pathResolver, ILogger logger, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// The item the entry shows; entries that are not about a server item leave it null.
        /// </summary>
        public Item Item { get; protected set; }

        /// <summary>
        /// The item's path on the drive; the default value while it is not known.
        /// </summary>
        public MountPointPath Path { get; protected set; }

        /// <summary>
        /// The entry's menu, filled by the entry itself once its actions are known.
        /// </summary>
        public ObservableCollection<MenuItemActionViewModel> Actions { get; } = new ObservableCollection<MenuItemActionViewModel>();

        /// <summary>
        /// The actions this entry supports; an entry with no actions of its own offers none.
        /// </summary>
        protected virtual Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            return Task.FromResult(Enumerable.Empty<MenuItemActionViewModel>());
        }
    }
}

using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// An entry of the dashboard's errors list: which item an action failed on, what went wrong and
    /// what the action was. The values are set once, when the entry is built.
    /// </summary>
    public abstract class ErrorViewModel : DashboardItemViewModel
    {
        protected ErrorViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IPathResolver pathResolver, ILogger logger, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
        }

        public ItemType ItemType { get; protected set; }

        public string ItemName { get; protected set; }

        public string ErrorMessage { get; protected set; }

        public string ActionDescription { get; protected set; }
    }
}

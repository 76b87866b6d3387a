using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// The application's one container and the services most code reaches through it.
    /// </summary>
    public static class Ioc
    {
        /// <summary>
        /// Null until Setup has run.
        /// </summary>
        public static IServiceLocator ServiceLocator { get; private set; }

        public static IMessenger Messenger => ServiceLocator.GetInstance<IMessenger>();

        public static IUIDispatcherService DispatcherService => ServiceLocator.GetInstance<IUIDispatcherService>();

        /// <summary>
        /// The registered view-model service, with the shared view models it hands out.
        /// </summary>
        public static ViewModelService ViewModelService => (ViewModelService)ServiceLocator.GetInstance<IViewModelService>();

        /// <summary>
        /// Runs on the UI thread, whose dispatcher becomes the one UI work is sent to. The locator
        /// is set before the services are registered, so services built during registration can
        /// already reach it.
        /// </summary>
        public static void Setup(IAppEventNotifier app)
        {
            DispatcherHelper.Initialize();

            var ioc = new SimpleIoc();
            ServiceLocator = ioc;
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);

            new ServiceRegister().RegisterServices(ioc, app, new WindowsViewModelProvider());
        }
    }
}

// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.AppLifecycle (the app's notifier and the base of the app object).
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;

namespace MeldaRix.Client.Windows.Cbfs.AppLifecycle
{
    public interface IAppEventNotifier
    {
    }

    /// <summary>
    /// Keeps the reporting and known-folder services the app reads; the notifier and the
    /// connection service are taken but not used here.
    /// </summary>
    public abstract class ClientApp
    {
        protected readonly IReportingService reportingService;
        protected readonly IKnownFolderService knownFolderService;

        protected ClientApp(IAppEventNotifier notifier, IReportingService reportingService, IConnectionService connectionService, IKnownFolderService knownFolderService)
        {
            this.reportingService = reportingService;
            this.knownFolderService = knownFolderService;
        }

        /// <summary>
        /// Reports to analytics that the drive was mounted.
        /// </summary>
        protected void SendDriveMountGA()
        {
            reportingService.SendEvent(new EventAction(EventCategory.App, "DriveMounted"));
        }
    }
}

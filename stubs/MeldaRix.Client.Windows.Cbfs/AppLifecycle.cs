// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.AppLifecycle (the app's notifier and the base of the app object).
using System;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;

namespace MeldaRix.Client.Windows.Cbfs.AppLifecycle
{
    public interface IAppEventNotifier
    {
        event EventHandler ApplicationActivated;
        event EventHandler ApplicationClosing;
        event EventHandler ApplicationDeactivated;
        event EventHandler ApplicationLaunching;
        event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;
        event EventHandler<SessionCancelEventArgs> SessionIsEnding;
    }

    /// <summary>
    /// Keeps the reporting and known-folder services the app reads and reports the notifier's
    /// unhandled exceptions as fatal; the connection service is taken but not used here.
    /// </summary>
    public abstract class ClientApp
    {
        protected readonly IReportingService reportingService;
        protected readonly IKnownFolderService knownFolderService;

        protected ClientApp(IAppEventNotifier notifier, IReportingService reportingService, IConnectionService connectionService, IKnownFolderService knownFolderService)
        {
            this.reportingService = reportingService;
            this.knownFolderService = knownFolderService;
            notifier.ApplicationUnhandledException += (sender, e) => reportingService.HandledException(e.Exception, true);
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

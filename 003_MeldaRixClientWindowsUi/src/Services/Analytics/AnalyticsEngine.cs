/*
 * Forwards every member to one TrackerManager, which the constructor builds from the desktop
 * platform info provider. Callers use it to toggle debug mode, open and close trackers by property
 * id, choose the default tracker and read the platform info.
 */
using GoogleAnalytics.Core;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class AnalyticsEngine
    {
        private readonly TrackerManager manager;

        public AnalyticsEngine(DesktopPlatformInfoProvider infoProvider)
        {
            this.manager = new TrackerManager(infoProvider);
        }

        public bool IsDebugEnabled
        {
            get
            {
                return this.manager.IsDebugEnabled;
            }

            set
            {
                this.manager.IsDebugEnabled = value;
            }
        }

        public Tracker GetTracker(string propertyId)
        {
            return this.manager.GetTracker(propertyId);
        }

        public void CloseTracker(Tracker tracker)
        {
            this.manager.CloseTracker(tracker);
        }

        public Tracker DefaultTracker
        {
            get
            {
                return this.manager.DefaultTracker;
            }

            set
            {
                this.manager.DefaultTracker = value;
            }
        }

        /// <summary>
        /// Returns the manager's PlatformTrackingInfo typed as the IPlatformInfoProvider interface,
        /// so callers do not depend on the concrete desktop provider.
        /// </summary>
        public IPlatformInfoProvider PlatformInfoProvider
        {
            get
            {
                return this.manager.PlatformTrackingInfo;
            }
        }
    }
}

/*
 * Sends usage analytics through a single Google Analytics tracker that the constructor obtains and
 * configures: the app name and version, IP anonymisation, secure transport and an app-type custom
 * dimension. Each send or set call takes the same lock around its use of the tracker and catches
 * any exception, logging only the message at trace level, so analytics failures never reach
 * callers. Event and timing categories are passed through ReadName before sending, and views get a
 * leading slash. Dispatch flushes through the global GAServiceManager rather than through the
 * tracker.
 */
using System;
using GoogleAnalytics.Core;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class AnalyticsService : MeldaRixAnalyticsService
    {
        /// <summary>
        /// Guards every use of Tracker, since the send and set methods can be called from different
        /// threads at the same time.
        /// </summary>
        private readonly object trackerLock = new object();

        internal Tracker Tracker;
        private readonly ILogger logger;

        /// <summary>
        /// The tracker must be obtained and configured here, before any send method runs, because
        /// every other member assumes Tracker is non-null.
        /// </summary>
        public AnalyticsService(AnalyticsEngine analyticsEngine, AnalyticsOptions options, ILogger logger)
        {
            this.logger = logger;
            this.Tracker = analyticsEngine.GetTracker(options.AppTrackingId);

            this.Tracker.AppName = options.AppName;
            this.Tracker.AppVersion = options.AppVersion;

            // must hide ip address to protect user data
            this.Tracker.IsAnonymizeIpEnabled = true;

            this.Tracker.IsUseSecure = true;

            // Setting this in the constructor tags every hit sent afterwards with the same
            // app-type value.
            SetCustomDimension(CustomDimension.AppType, "cfwin");
        }

        /// <summary>
        /// The enum value is cast to its integer and used as the custom dimension index, so the
        /// numeric value of each CustomDimension member matters.
        /// </summary>
        public override void SetCustomDimension(CustomDimension dimension, string value)
        {
            try
            {
                lock (trackerLock)
                    Tracker.SetCustomDimension((int)dimension, value);
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }

        public override void Dispatch()
        {
            try
            {
                // The returned task is not awaited, so Dispatch returns before the hits are
                // flushed, and an error raised later by that task is not caught by this try block.
                GAServiceManager.Current.Dispatch().Forget();
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }

        public override void SendTiming(EventTiming timing, TimeSpan time)
        {
            try
            {
                var category = timing.Category;
                // The enum member's ToString() is handed to ReadName, so a category named Sync
                // passes the string "Sync".
                var categoryName = category.ReadName(category.ToString());

                lock (trackerLock)
                    Tracker.SendTiming(time, categoryName, timing.Name, timing.Label);
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }

        public override void SendEvent(EventAction action)
        {
            try
            {
                var category = action.Category;

                lock (trackerLock)
                    Tracker.SendEvent(category.ReadName(category.ToString()), action.Action, action.Label, action.Value);
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }

        public override void SendView(AnalyticsPage page)
        {
            try
            {
                // AnalyticsPage.None means there is no page to record, so nothing is sent for it.
                if (page == AnalyticsPage.None)
                {
                    return;
                }

                // The slash comes before the enum name, so a page Settings passes "/Settings" to
                // ReadName.
                var screenName = page.ReadName("/" + page.ToString());
                lock (trackerLock)
                    Tracker.SendView(screenName);
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }

        public override void SendException(Exception ex, bool isFatal)
        {
        }

        public override void SetStartSession(bool value)
        {
            try
            {
                lock (trackerLock)
                    Tracker.SetStartSession(value);
            }
            catch (Exception ex)
            {
                logger.Trace(ex.Message);
            }
        }
    }
}

/*
 * Polls a remote API on a timer for the tool's current survey, decides whether to show it, and
 * tells subscribers through two events. Start arms a timer that first fires after a short delay
 * and then switches to the poll interval. Each tick reloads settings, checks opt-out, fetches the
 * survey, compares the days since the last completion with the survey's minimum, fills blank query
 * placeholders from tool and user metadata, and raises SurveyAvailable or ClearCurrentSurvey.
 * SetOptOut and SetSurveyCompleted write to the settings store, and every tick reloads that store,
 * so their changes steer later polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace MeldaRix.Client.Survey
{
    public class NpsSurveyProvider : ISurveyProvider, IDisposable
    {
        public event EventHandler<SurveyAvailableEventArgs> SurveyAvailable;
        public event EventHandler<EventArgs> ClearCurrentSurvey;

        /// <summary>
        /// Falls back to the global default while no value has been set. A change takes effect at
        /// the next tick, because the tick handler copies the value into the timer.
        /// </summary>
        public TimeSpan SurveyPollInterval
        {
            get
            {
                return (this.surveyPollInterval.HasValue
                     ? this.surveyPollInterval.Value
                     : Globals.DefaultSurveyPollInterval);
            }
            set { this.surveyPollInterval = value; }
        }
        private TimeSpan? surveyPollInterval = null;

        // Survey Settings and Persistence
        private readonly ISurveySettingsProvider settings;

        // Logging:
        private readonly ILogger logger;

        // Metadata:
        private readonly ToolSurveyMetadataMap toolMetadataMap;
        private readonly UserSurveyMetadataMap userMetadataMap;

        // SF API client:
        private readonly IInternalMeldaRixClient sfClient;

        // Tool Information:
        private readonly Tool tool;

        // Polling Timer:
        private Timer surveyPollTimer;

        /// <summary>
        /// The client may be null, in which case survey checks return null and completion
        /// registration returns false. Settings default to the registry store, and a null logger
        /// leaves errors unrecorded.
        /// </summary>
        public NpsSurveyProvider(IInternalMeldaRixClient sfClient, Tool tool, ISurveySettingsProvider settingsProvider = null, ILogger logger = null)
        {
            this.sfClient = sfClient;
            this.tool = tool;

            this.settings = settingsProvider ?? new RegistrySurveySettingsProvider();
            this.logger = logger;

            this.toolMetadataMap = SurveyMetadataMap.DefaultToolSurveyMetadataMap;
            this.userMetadataMap = SurveyMetadataMap.DefaultUserSurveyMetadataMap;
        }

        public void Start()
        {
            if (settings.NpsOptOut)
            {
                return;
            }

            // The timer is created once and reused, so repeated Start calls, such as after opting
            // back in, do not attach the handler twice.
            if (surveyPollTimer == null)
            {
                // The first tick comes after the short initial delay, and AutoReset keeps the
                // timer repeating after that.
                surveyPollTimer = new Timer(Globals.InitialSurveyPollDelay.TotalMilliseconds) {AutoReset = true};
                surveyPollTimer.Elapsed += SurveyPollTimer_Elapsed;
            }

            surveyPollTimer.Start();
        }

        /// <summary>
        /// No synchronizing object is set, so this runs on a thread-pool thread and event
        /// subscribers must marshal to their own thread.
        /// </summary>
        private void SurveyPollTimer_Elapsed(object sender, ElapsedEventArgs args)
        {
            try
            {
                // Moves from the first delay to the poll interval. For example, with the defaults
                // the ticks come at 5 seconds and then every 8 hours.
                surveyPollTimer.Interval = SurveyPollInterval.TotalMilliseconds;

                PollAndFireEvents();
            }
            catch (Exception ex)
            {
                // The exception is logged instead of propagating, so one failed poll leaves the
                // timer running.
                this.logger?.Error(ex, string.Format("Error in {0}.", "SurveyPollTimer_Elapsed"));
            }
        }

        /// <summary>
        /// surveyAvailable is true only when the API call returns without throwing. A 404 means no
        /// active survey and, like any other failure, gives null and false.
        /// </summary>
        public ToolSurvey CheckForSurvey(out bool surveyAvailable)
        {
            surveyAvailable = false;

            if (sfClient == null)
            {
                return null;
            }

            try
            {
                var survey = sfClient.ToolSurveys.GetCurrent(tool.AppCode).Execute();
                surveyAvailable = true;

                return survey;
            }
            catch (ODataException odataEx) when (odataEx.Code == System.Net.HttpStatusCode.NotFound)
            {
                // HTTP 404: Not Found
                // Valid response - no active surveys for the requested tool and version.
                return null;
            }
            catch (Exception ex)
            {
                this.logger?.Error(ex, string.Format("Error getting current NPS Survey from SF API [{0}]:", "CheckForSurvey"));
                return null;
            }
        }

        public bool RegisterSurveyCompleted(ToolSurvey ts)
        {
            try
            {
                if (sfClient == null)
                {
                    return false;
                }

                // A null survey throws here and is caught below, so the method returns false.
                sfClient.ToolSurveys.Completed(ts.url).Execute();
                return true;
            }
            catch (Exception ex)
            {
                this.logger?.Error(ex, string.Format("Error registering NPS Survey completion with SF API [{0}]:", "RegisterSurveyCompleted"));
                return false;
            }
        }

        private void PollAndFireEvents(bool reloadSettings = true)
        {
            // Make sure that current settings are obtained fresh from the registry:
            if (reloadSettings)
            {
                // Rereading the store picks up values written to it since the last tick.
                settings.Load();
            }

            // Bypass the survey request check if the user has already opted out.
            if (settings.NpsOptOut)
            {
                return;
            }

            var surveyActive = false;
            var ts = CheckForSurvey(out surveyActive);

            var successfullyShown = false;
            if (surveyActive)
            {
                // For example, with a 30-day minimum and a survey taken 10 days ago, 10 > 30 fails
                // and the survey is cleared instead. A null minimum counts as 0. A never-set time
                // of DateTime.MinValue gives a very large day count.
                var daysSinceScheduled = (DateTime.Now - this.settings.NpsLastTaken).TotalDays;
                if (daysSinceScheduled > (ts.MinimumNumberOfDaysToSurveyUserAgain ?? 0))
                {
                    // Blank placeholders in the URL are filled before the event is raised.
                    ts.SurveyURL = PopulateSurveyMetadata(ts.SurveyURL);

                    OnSurveyAvailable(ts, Globals.DefaultSurveyCompletionUrl);
                    successfullyShown = true;
                }
            }

            if (!successfullyShown)
            {
                // Close the current survey, since it is either no longer
                // available, no longer wanted, or should not be shown.
                OnClearCurrentSurvey();
            }
        }

        /// <summary>
        /// Rebuilds the survey URL. Each query argument that is a bare key or key= is replaced with
        /// key=value from the metadata maps. For example, "?tool=&amp;ref=abc" becomes
        /// "?tool=&lt;escaped tool name&gt;&amp;ref=abc". Arguments are kept unchanged if they have
        /// a value, contain several '=' signs, find no match, or throw during lookup. A URL without
        /// a query is returned as is.
        /// </summary>
        string PopulateSurveyMetadata(string surveyUrl)
        {
            // The user is fetched once per call, before the query check, so the lookups below do
            // not repeat the API request.
            var user = GetUserSurveyMetadata();
            // The maps are tried in order, tool first. A map returns null when it lacks the key,
            // and the user map also returns null when the user fetch failed.
            Func<string, object>[] metadataMaps = new Func<string, object>[]
            {
                field =>
                {
                    if (!toolMetadataMap.ContainsKey(field)) return null;
                    return toolMetadataMap[field](tool);
                },

                field =>
                {
                    if (user == null || !userMetadataMap.ContainsKey(field)) return null;
                    return userMetadataMap[field].Func(user);
                },
            };

            var uri = new Uri(surveyUrl);
            if (string.IsNullOrEmpty(uri.Query)) return surveyUrl;

            var outputArgs = new List<string>();
            foreach (var arg in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = arg.Split('=');
                if (parts.Length == 1 || (parts.Length == 2 && parts[1].Length == 0))
                {
                    try
                    {
                        var key = parts[0];
                        // Takes the first non-null value, so a key found in both maps would use
                        // the tool's value. The value is escaped for the query string.
                        var val = metadataMaps.Select(map => map(key)).FirstOrDefault(v => v != null);
                        if (val != null)
                        {
                            outputArgs.Add(string.Format("{0}={1}", key, Uri.EscapeDataString(val.ToString())));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // mapping failure does not stop the show
                        logger?.Error(ex, "Metadata mapping failed");
                    }
                }

                outputArgs.Add(arg);

            }

            // Rejoins scheme, host and path with the rebuilt arguments. Any fragment is not
            // carried over.
            return string.Format("{0}?{1}", uri.GetLeftPart(UriPartial.Path), string.Join("&", outputArgs));
        }

        /// <summary>
        /// Casts the client to the public interface and adds one Select per metadata field, so the
        /// query requests those fields. Any failure, including the cast, is logged and gives null,
        /// which leaves user placeholders unfilled.
        /// </summary>
        User GetUserSurveyMetadata()
        {
            try
            {
                var query = ((IMeldaRixClient)sfClient).Users.Get();
                foreach (var field in userMetadataMap.Values)
                {
                    query = query.Select(field.SelectExpression);
                }

                return query.Execute();
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "Failed to get current user");
                return null;
            }
        }

        public void SetOptOut(bool optOut)
        {
            // Clears first, so a shown survey closes whichever way the choice goes.
            OnClearCurrentSurvey();

            // Save the user's preference to the settings store:
            settings.NpsOptOut = optOut;
            settings.Save();

            if (optOut)
            {
                // Stop the poll timer immediately.
                if (surveyPollTimer != null)
                {
                    // The timer is kept for a later opt-in. Start then resumes with the interval
                    // the timer last held: the initial delay if it never fired, otherwise the poll
                    // interval.
                    surveyPollTimer.Stop();

                }
            }
            else
            {
                // Start the poll timer immediately.
                Start();
            }
        }

        /// <summary>
        /// A failed registration is only logged. The local last-taken time is still saved, and
        /// later polls measure the minimum gap from it.
        /// </summary>
        public void SetSurveyCompleted(ToolSurvey completedSurvey)
        {
            // Register survey completion with SF API service:
            RegisterSurveyCompleted(completedSurvey);

            OnClearCurrentSurvey();

            // Save the current time to the user settings:
            settings.NpsLastTaken = DateTime.Now;
            settings.Save();
        }

        protected void OnSurveyAvailable(ToolSurvey survey, string surveyCompletionUrl)
        {
            // With no subscribers nothing happens. Only the survey is placed in the event args.
            this.SurveyAvailable?.Invoke(this, new SurveyAvailableEventArgs { Survey = survey });
        }

        protected void OnClearCurrentSurvey()
        {
            this.ClearCurrentSurvey?.Invoke(this, new EventArgs());
        }

        public void Dispose()
        {
            // Returns at once if Start never created the timer. Otherwise the handler is detached
            // before stopping, so later Elapsed raises no longer reach it.
            if (surveyPollTimer == null)
            {
                return;
            }

            surveyPollTimer.Elapsed -= SurveyPollTimer_Elapsed;
            surveyPollTimer.Stop();
            surveyPollTimer.Dispose();
        }
    }
}

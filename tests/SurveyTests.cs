/*
 * Tests of the survey poll and its registry settings. The constructor clears the survey key, gives
 * the client a user and one survey for the app code, and builds a provider that polls every 50 ms
 * and reports into a blocking queue. Offered URLs and the word "clear" are queued as they happen.
 * Tests read the queue through Next, Until and AssertQuiet. Dispose stops the provider and deletes
 * the key again, so no test sees another's saved settings.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Survey;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The tests share the survey key of the registry, so they stay in one class and run one after
    /// another. A started provider ticks first after Globals.InitialSurveyPollDelay (5 s), then every
    /// SurveyPollInterval, which the tests set to 50 ms.
    /// </summary>
    public class SurveyTests : IDisposable
    {
        private const string SurveyKey = @"Software\Obrotro\MeldaRix\Survey";
        /// <summary>
        /// The query arguments are empty for the provider to fill; lang already has a value and is
        /// expected unchanged.
        /// </summary>
        private const string SurveyUrl = "https://survey.example/jfe/form/SV_1?email=&tool&version=&os=&account=&industry=&plan=&lang=en";
        /// <summary>
        /// SetSurveyCompleted is expected to report this address to the client; a survey with any
        /// other address is refused.
        /// </summary>
        private static readonly Uri SurveyAddress = new Uri("https://api.example/ToolSurveys(7)");

        private readonly InternalMeldaRixClient client = new InternalMeldaRixClient();
        private readonly Log log = new Log();
        /// <summary>
        /// Handlers run on the poll's thread, so a blocking queue lets the test thread wait for
        /// them.
        /// </summary>
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly NpsSurveyProvider provider;

        public SurveyTests()
        {
            // With false, a missing key is not an error, so the first test on a clean machine
            // passes.
            Registry.CurrentUser.DeleteSubKeyTree(SurveyKey, false);

            client.CurrentUser = new User
            {
                Email = "ann@example.com",
                Account = new Account { Subdomain = "acme", PlanName = "Business", Preferences = new AccountPreferences { IndustryCode = "Legal & Tax" } }
            };
            // With 30 days, a last answer 29 days back makes the poll clear, and 31 days back
            // makes it offer the survey.
            client.CurrentSurveys[AppCodes.VelvaNo] = new ToolSurvey { url = SurveyAddress, SurveyURL = SurveyUrl, MinimumNumberOfDaysToSurveyUserAgain = 30 };

            var tool = new Tool { Name = "VelvaNo", Version = "5.1.0", AppCode = AppCodes.VelvaNo, OperatingSystem = "Windows 10" };
            // The first tick still waits the initial poll delay; after that, ticks follow every 50
            // ms.
            provider = new NpsSurveyProvider(client, tool, logger: log) { SurveyPollInterval = TimeSpan.FromMilliseconds(50) };
            provider.SurveyAvailable += (sender, args) => events.Add(args.Survey.SurveyURL);
            provider.ClearCurrentSurvey += (sender, args) => events.Add("clear");
        }

        public void Dispose()
        {
            provider.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(SurveyKey, false);
        }

        // Registry settings

        [Fact]
        public void SettingsAreSavedUnderTheSurveyKeyAndLoadedBack()
        {
            var settings = new RegistrySurveySettingsProvider();
            // With no key, the defaults are not opted out and never taken.
            Assert.False(settings.NpsOptOut);
            Assert.Equal(DateTime.MinValue, settings.NpsLastTaken);

            Save(true, new DateTime(2024, 5, 6, 7, 8, 9));

            var loaded = new RegistrySurveySettingsProvider();
            Assert.True(loaded.NpsOptOut);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), loaded.NpsLastTaken);
            // The flag is stored as the string "True", not as a registry number.
            Assert.Equal("True", Registry.CurrentUser.OpenSubKey(SurveyKey).GetValue("NpsOptOut"));
        }

        [Fact]
        public void LoadResetsMissingOrMalformedValues()
        {
            Save(true, DateTime.Now);
            var settings = new RegistrySurveySettingsProvider();

            Registry.CurrentUser.DeleteSubKeyTree(SurveyKey);
            settings.Load();
            Assert.False(settings.NpsOptOut);
            Assert.Equal(DateTime.MinValue, settings.NpsLastTaken);

            using (var key = Registry.CurrentUser.CreateSubKey(SurveyKey))
            {
                key.SetValue("NpsOptOut", "maybe");
                key.SetValue("NpsLastTaken", "someday");
            }
            // Set in memory first, so the assert shows that Load overwrote it; the malformed
            // values are also written back, as "False".
            settings.NpsOptOut = true;
            settings.Load();
            Assert.False(settings.NpsOptOut);
            Assert.Equal(DateTime.MinValue, settings.NpsLastTaken);
            Assert.Equal("False", Registry.CurrentUser.OpenSubKey(SurveyKey).GetValue("NpsOptOut"));
        }

        // Poll

        [Fact]
        public void PollOffersTheCurrentSurveyWithTheEmptyArgumentsItCanFill()
        {
            provider.Start();

            // Filled values are escaped: the at sign becomes %40, spaces become %20 and the
            // ampersand in the industry becomes %26.
            Assert.Equal("https://survey.example/jfe/form/SV_1?email=ann%40example.com&tool=VelvaNo&version=5.1.0&os=Windows%2010"
                + "&account=acme&industry=Legal%20%26%20Tax&plan=Business&lang=en", Next());

            // A user without an account leaves the account's arguments as they are.
            client.CurrentUser.Account = null;
            // Without an account, mapping fails and is logged, but the other arguments are still
            // filled.
            const string left = "https://survey.example/jfe/form/SV_1?email=ann%40example.com&tool=VelvaNo&version=5.1.0&os=Windows%2010"
                + "&account=&industry=&plan=&lang=en";
            Assert.Equal(left, Until(left));
            Assert.Contains("Metadata mapping failed", log.Errors);
        }

        [Fact]
        public void PollFollowsTheSettingsSavedSinceTheLastTickAndClearsWhenThereIsNoSurvey()
        {
            // 29 days is under the 30-day minimum, so the first tick clears instead of offering.
            Save(false, DateTime.Now.AddDays(-29));
            provider.Start();
            Assert.Equal("clear", Next());

            // Saved by another instance; the running poll picks it up on a later tick without a
            // restart.
            Save(false, DateTime.Now.AddDays(-31));
            Assert.StartsWith("https://survey.example/", Until("https://survey.example/"));

            client.CurrentSurveys.Clear();
            Assert.Equal("clear", Until("clear"));
            Assert.Empty(log.Errors);

            // Opting out through the registry alone must silence the poll.
            Save(true, DateTime.MinValue);
            AssertQuiet();
        }

        // Opt-out and completion

        [Fact]
        public void SetOptOutClearsSavesAndStopsOrRestartsPolling()
        {
            // Opting in clears at once and starts polling, without a call to Start.
            provider.SetOptOut(false);
            Assert.Equal("clear", Next());
            Assert.StartsWith("https://survey.example/", Next());

            provider.SetOptOut(true);
            // Start after opting out must not resume the poll.
            provider.Start();
            Assert.True(new RegistrySurveySettingsProvider().NpsOptOut);
            AssertQuiet();

            provider.SetOptOut(false);
            Assert.Equal("clear", Until("clear"));
            Assert.StartsWith("https://survey.example/", Until("https://survey.example/"));
            Assert.False(new RegistrySurveySettingsProvider().NpsOptOut);
        }

        [Fact]
        public void SetSurveyCompletedRegistersClearsAndSavesTheDate()
        {
            bool available;
            // The survey is fetched directly; the availability flag is not checked here.
            var survey = provider.CheckForSurvey(out available);
            // One second back, so a saved time that is truncated or taken just before still falls
            // in range.
            var before = DateTime.Now.AddSeconds(-1);

            provider.SetSurveyCompleted(survey);

            Assert.Equal(new[] { SurveyAddress }, client.CompletedSurveys);
            Assert.Equal("clear", Next());
            Assert.InRange(new RegistrySurveySettingsProvider().NpsLastTaken, before, DateTime.Now);
        }

        [Fact]
        public void SetSurveyCompletedSavesTheDateEvenWhenTheApiRefuses()
        {
            var before = DateTime.Now.AddSeconds(-1);

            // The client refuses this address: one error is logged, yet the clear and the saved
            // date still follow.
            provider.SetSurveyCompleted(new ToolSurvey { url = new Uri("https://api.example/ToolSurveys(8)") });

            Assert.Empty(client.CompletedSurveys);
            Assert.Single(log.Errors);
            Assert.Equal("clear", Next());
            Assert.InRange(new RegistrySurveySettingsProvider().NpsLastTaken, before, DateTime.Now);
        }

        /// <summary>
        /// A separate instance writes the key, as another process sharing it would.
        /// </summary>
        private static void Save(bool optOut, DateTime lastTaken)
        {
            // Another instance sharing the key, as the poll expects.
            var settings = new RegistrySurveySettingsProvider { NpsOptOut = optOut, NpsLastTaken = lastTaken };
            settings.Save();
        }

        private string Next()
        {
            string next;
            // After 10 seconds the sentinel "nothing" is returned, so the assert fails with a
            // value instead of blocking.
            return events.TryTake(out next, TimeSpan.FromSeconds(10)) ? next : "nothing";
        }

        // Takes events until one starts with the text given; a tick that began before a change may
        // still send the old answer.
        private string Until(string start)
        {
            var waited = Stopwatch.StartNew();
            var next = Next();
            // Stops on a match, on a timeout in Next, or after 10 seconds in all.
            while (!next.StartsWith(start) && next != "nothing" && waited.Elapsed < TimeSpan.FromSeconds(10))
            {
                next = Next();
            }

            return next;
        }

        // Quiet once no event has come for 300 ms; events of ticks that began before the change
        // are taken first, while a poll that still runs sends one every 50 ms.
        private void AssertQuiet()
        {
            var waited = Stopwatch.StartNew();
            // Each take waits up to 300 ms, so the loop ends only after a 300 ms gap; events still
            // arriving after 3 s fail the test.
            while (events.TryTake(out _, 300))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(3), "the poll still sends");
            }
        }
    }
}

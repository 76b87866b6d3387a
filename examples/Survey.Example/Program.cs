using System;
using System.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Survey;

namespace Survey.Example
{
    /// <summary>
    /// Starts the survey provider against the in-memory API and prints the survey URL it offers on
    /// its first poll, about five seconds after the start.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var client = new InternalMeldaRixClient();
            client.CurrentUser = new User
            {
                Email = "ann@example.com",
                Account = new Account { Subdomain = "acme", PlanName = "Business", Preferences = new AccountPreferences { IndustryCode = "Legal" } }
            };
            client.CurrentSurveys[AppCodes.VelvaNo] = new ToolSurvey
            {
                url = new Uri("https://api.example/ToolSurveys(1)"),
                SurveyURL = "https://survey.example/jfe/form/SV_1?email=&account=&plan=&tool=&version=&os=&lang=en",
                MinimumNumberOfDaysToSurveyUserAgain = 90
            };

            var tool = new Tool { Name = "VelvaNo", Version = "5.1.0", AppCode = AppCodes.VelvaNo, OperatingSystem = Environment.OSVersion.VersionString };
            using (var provider = new NpsSurveyProvider(client, tool))
            using (var offered = new ManualResetEventSlim())
            {
                string surveyUrl = null;
                provider.SurveyAvailable += (sender, args) =>
                {
                    surveyUrl = args.Survey.SurveyURL;
                    offered.Set();
                };

                provider.Start();
                offered.Wait(TimeSpan.FromSeconds(10));

                // The settings in the registry decide: opted out or taken lately, nothing is offered.
                Console.WriteLine(surveyUrl ?? "No survey offered.");
            }
        }
    }
}

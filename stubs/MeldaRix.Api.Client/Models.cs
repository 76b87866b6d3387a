// Stand-in for the MeldaRix API client library: the records the API sends.
using System;

namespace MeldaRix.Api.Client.Models
{
    public enum AppCodes
    {
        VelvaNo
    }

    public class ToolSurvey
    {
        public Uri url { get; set; }
        public string SurveyURL { get; set; }
        public int? MinimumNumberOfDaysToSurveyUserAgain { get; set; }
    }

    public class User
    {
        public string Email { get; set; }
        public Account Account { get; set; }
    }

    public class Account
    {
        public string Subdomain { get; set; }
        public string PlanName { get; set; }
        public AccountPreferences Preferences { get; set; }
    }

    public class AccountPreferences
    {
        public string IndustryCode { get; set; }
    }
}

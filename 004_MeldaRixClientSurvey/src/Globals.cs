/*
 * Shared survey defaults: a placeholder completion address, a 5-second first poll delay and an
 * 8-hour repeat interval.
 */
using System;

namespace MeldaRix.Client.Survey
{
    public static class Globals
    {
        public const string DefaultSurveyCompletionUrl = "about:blank";

        public static readonly TimeSpan InitialSurveyPollDelay = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan DefaultSurveyPollInterval = TimeSpan.FromHours(8);
    }
}

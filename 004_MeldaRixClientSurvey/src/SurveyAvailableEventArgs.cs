/*
 * Event payload carrying the survey that subscribers should now show.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Survey
{
	public class SurveyAvailableEventArgs : EventArgs
	{
		public ToolSurvey Survey { get; set; }
	}
}

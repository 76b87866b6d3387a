/*
 * Contracts for a survey source that raises show and clear events, and for a stored opt-out flag
 * and last completion time.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Survey
{
	public interface ISurveyProvider : IDisposable
	{
		// Public events.
		event EventHandler<SurveyAvailableEventArgs> SurveyAvailable;
		event EventHandler<EventArgs> ClearCurrentSurvey;

		// Public methods.
		void Start();
		void SetOptOut(bool optOut);
		void SetSurveyCompleted(ToolSurvey completedSurvey);
	}

	public interface ISurveySettingsProvider
	{
		bool NpsOptOut { get; set; }
		DateTime NpsLastTaken { get; set; }
		void Save();
		void Load();
	}
}

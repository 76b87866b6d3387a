using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using MeldaRix.Client.Windows.Util.Extensions;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
	public class EventLogService : IEventLogService
	{
		private static readonly string LogTag = "[EventLogService]";
		private readonly ILogger logger;

		public EventLogService(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// The reader will read the most recent events first, meaning that it'll read backwards based on time, going
		/// from now to the past.
		/// </summary>
		/// <param name="howOld">How old logs should be extracted from the log</param>
		/// <param name="eventSources">Events we would like to filter on</param>
		/// <param name="eventLevels">Event levels</param>
		/// <returns>Event Log records</returns>
		public IEnumerable<EventLog> ReadLogs(string logName, TimeSpan howOld, EventSource eventSources, StandardEventLevel[] eventLevels)
		{
			logger.Info($"{LogTag} LogName: {logName}, HowOld: {howOld}, EventSources: {eventSources}");
			IEnumerable<string> sources = eventSources.GetDescriptions();

			// The logName argument picks the log that is opened, and the XML query built by
			// GetQuery names the same log in its Path attributes.
			string query = GetQuery(logName, howOld, sources.ToArray(), eventLevels);
			var eventQuery = new EventLogQuery(logName, PathType.LogName, query)
			{
				ReverseDirection = true, // We want the events from the most recent ones
			};

			// Events are pulled lazily, one for each item the caller enumerates. The reader is
			// never disposed, so it stays open for as long as the enumeration does.
			var logReader =  new EventLogReader(eventQuery);
			EventRecord record = logReader.ReadEvent();
			while (record != null)
			{
				// This assumes every record from an EventLogReader is an EventLogRecord. Any other
				// type would be null here, and the next line would throw.
				var eventLogRecord = record as EventLogRecord;
				yield return new EventLog
				{
					CreationTime = eventLogRecord.TimeCreated ?? DateTime.MinValue,
					Description = eventLogRecord.FormatDescription(),
					EventId = eventLogRecord.Id,
					EventLevel = eventLogRecord.Level != null ? (StandardEventLevel)eventLogRecord.Level : StandardEventLevel.LogAlways,
					LogName = logName,
					ProviderName = eventLogRecord.ProviderName
				};

				record = logReader.ReadEvent();
			}
		}

		/// <summary>
		/// Builds an XPath-style QueryList that matches the given providers and levels and only
		/// events no older than howOld.
		/// </summary>
		private string GetQuery(string logName, TimeSpan howOld, string[] sources, StandardEventLevel[] eventLevels)
		{
			string provider = GetProviderQuery(sources);
			string levels = GetEventLevelQuery(eventLevels);
			// The level clause is written as "&lt;=" because the filter ends up inside an XML
			// document; a bare "<" would break the query. For example, one hour gives
			// timediff(@SystemTime) &lt;= 3600000.
			string localOffset = $"TimeCreated[timediff(@SystemTime) &lt;= {howOld.TotalMilliseconds}]";
			string eventFilter = AndFilters(provider, levels, localOffset);

			logger.Info($"{LogTag} using filter: {eventFilter}");
			string query = $@"
                <QueryList>
                    <Query Id=""0"" Path=""{logName}"">
                        <Select Path = ""{logName}"">*[System[{eventFilter}]]</Select>
                    </Query>
                </QueryList>";

			return query;
		}

		private string GetProviderQuery(string[] sources)
		{
			if (sources.Length == 0)
				return string.Empty;

			if (sources.Length == 1)
				return $"Provider[@Name = '{sources[0]}']";

			var source = new StringBuilder();
			for (int i = 0; i < sources.Length - 1; i++)
			{
				source.Append($"@Name = '{sources[i]}' or ");
			}

			// We don't want tailling ' or ' for the last query element
			source.Append($"@Name = '{sources[sources.Length - 1]}'");
			return $"Provider[{source}]";
		}

		private string GetEventLevelQuery(StandardEventLevel[] eventLevels)
		{
			// An empty array yields no level clause at all, so every level matches.
			List<int> levelIds = eventLevels.Select(eventLevel => (int)eventLevel).ToList();

			// Requesting Informational also adds 0, so events logged without a level are still
			// returned. For example, {Error, Informational} gives "(Level=2 or Level=4 or
			// Level=0)".
			if(eventLevels.Contains(StandardEventLevel.Informational))
			{
				levelIds.Add(0); // 0 is LogAlways Id. It's important to get this not missing logs without level in the event log
			}

			if (levelIds.Count == 0)
				return string.Empty;

			if (levelIds.Count == 1)
				return $"Level={levelIds[0]}";

			var source = new StringBuilder();
			for (int i = 0; i < levelIds.Count - 1; i++)
			{
				source.Append($"{$"Level={levelIds[i]} or "}");
			}

			// We don't want tailling ' or ' for the last query element
			source.Append($"Level={levelIds[levelIds.Count - 1]}");
			return $"({source})";
		}

		/// <summary>
		/// Joins the filters with " and ". Blank filters are skipped, except the last one, which is
		/// always appended.
		/// </summary>
		private string AndFilters(params string[] filters)
		{
			if (filters.Length == 0)
				return string.Empty;

			if (filters.Length == 1)
				return filters[0];

			var source = new StringBuilder();
			for(int i = 0; i < filters.Length - 1; i++)
			{
				// Skip any empty (null, empty, whitespace) filters
				if (!string.IsNullOrWhiteSpace(filters[i]))
				{
					source.Append($"{$"{filters[i]} and "}");
				}
			}

			// We don't want tailling ' and ' for the last query element
			source.Append($"{filters[filters.Length - 1]}");
			return $"{source}";
		}
	}
}

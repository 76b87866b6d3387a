/*
 * Holds one event log entry's fields as plain settable properties: log and provider name, event
 * ID, level, message text and creation time.
 */
using System;
using System.Diagnostics.Eventing.Reader;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
  public class EventLog
  {
        public string LogName { get; set; }
        public int EventId { get; set; }
        public StandardEventLevel EventLevel { get; set; }
        public string ProviderName { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
  }
}

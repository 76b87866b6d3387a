/*
 * An aggregated notification with a type, a count and named arguments; the MessageArguments
 * constants give the dictionary keys.
 */
using MeldaRix.Client.Windows.Ui.Services;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class AggregateMessage
	{
		public AggregateMessageType Type { get; set; }

		public int Count { get; set; }

		/// <summary>
		/// The dictionary is created once per message and cannot be replaced, only filled.
		/// </summary>
		public Dictionary<string, object> MessageArgs { get; } = new Dictionary<string, object>();

		public static class MessageArguments
		{
			public const string FileName = "FileName";
			public const string MovedToRecovery = "MovedToRecovery";
		}
	}
}

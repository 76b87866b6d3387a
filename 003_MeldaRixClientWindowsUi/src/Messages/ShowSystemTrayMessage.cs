using System;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	/// <summary>
	/// Carries the text for a tray balloon notification, with an optional click action.
	/// </summary>
	public class ShowSystemTrayMessage
	{
		public string Message { get; }
		public string Title { get; }

		/*
		 * Show system tray message with no-op click handler.
		 */
		public ShowSystemTrayMessage(string message, string title)
		{
			Message = message;
			Title = title;
		}

		/// <summary>
		/// Show system tray message with click handler
		/// </summary>
		public ShowSystemTrayMessage(string message, string title, Action clickHandler)
		{
			Message = message;
			Title = title;
			ClickHandler = clickHandler;
		}

		/// <summary>
		/// The two-argument constructor leaves this null, so anyone invoking it must check for null
		/// first.
		/// </summary>
		public Action ClickHandler { get; set; }
	}
}

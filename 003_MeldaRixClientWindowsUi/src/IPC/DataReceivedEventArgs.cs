/*
 * Event data that holds a single settable Data string.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.IPC
{
	public class DataReceivedEventArgs : EventArgs
	{
		public string Data { get; set; }
	}
}

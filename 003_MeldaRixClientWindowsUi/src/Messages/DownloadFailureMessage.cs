/*
 * A message that carries a failure reason and the exception; either may be null, since the
 * constructor does not check them.
 */
using System;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class DownloadFailureMessage
	{
		public readonly DownloadFailureReason Reason;
		public readonly Exception Exception;

		public DownloadFailureMessage(DownloadFailureReason reason, Exception ex)
		{
			this.Reason = reason;
			this.Exception = ex;
		}
	}
}

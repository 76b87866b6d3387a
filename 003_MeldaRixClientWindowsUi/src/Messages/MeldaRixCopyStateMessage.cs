/*
 * A mutable message with a destination folder, the items to copy and a copy state, all settable at
 * any time.
 */
using MeldaRix.Api.Client.Models;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class MeldaRixCopyStateMessage
	{
		public Folder DestinationFolder { get; set; }
		public IEnumerable<Item> ItemsToCopy { get; set; }
		public MeldaRixCopyState State { get; set; }
	}
}

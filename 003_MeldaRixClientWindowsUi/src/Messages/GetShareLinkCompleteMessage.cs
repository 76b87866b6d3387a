/*
 * A subclass that adds nothing and passes the uri and items to LinkGenerationCompleteMessage; only
 * its distinct type differs.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class GetShareLinkCompleteMessage : LinkGenerationCompleteMessage
	{
		public GetShareLinkCompleteMessage(Uri uri, IEnumerable<Item> items)
			: base(uri, items)
		{
		}
	}
}

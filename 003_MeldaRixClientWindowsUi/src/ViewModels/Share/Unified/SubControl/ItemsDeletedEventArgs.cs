/*
 * Carries the underlying items removed from a view's item list, as raised by
 * ViewItemsControlViewModel.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ItemsDeletedEventArgs : EventArgs
    {
        public IList<Item> RemovedItems { get; set; }
    }
}

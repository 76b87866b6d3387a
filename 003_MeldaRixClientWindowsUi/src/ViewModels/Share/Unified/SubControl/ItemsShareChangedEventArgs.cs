/*
 * Carries the items newly added to a share, along with their parent folder, the add-more-items
 * actions and the send type.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ItemsShareChangedEventArgs : EventArgs
    {
        public IList<Item> NewItems { get; set; }

        public Folder ParentFolder { get; set; }

        public IAddMoreItemsActions AddMoreItemsActions { get; set; }

        public SendType SendType { get; set; }
    }
}

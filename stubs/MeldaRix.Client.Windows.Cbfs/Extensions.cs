// Stand-in for the product's drive item extensions: MeldaRix.Client.Windows.Cbfs.Extensions.
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Models.Extensions;

namespace MeldaRix.Client.Windows.Cbfs.Extensions
{
    public static class ItemExtensions
    {
        /// <summary>
        /// The server's root of everything the user sees.
        /// </summary>
        public static bool IsTop(this Item item)
        {
            return string.Equals(item?.Id, "top", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A connector's root folder: an item behind a connector that sits in its connector group.
        /// </summary>
        public static bool IsConnectorRoot(this Folder folder)
        {
            return folder != null && CoreUtils.IsConnectorItem(folder) && folder.Parent != null && folder.Parent.IsConnectorGroup();
        }
    }
}

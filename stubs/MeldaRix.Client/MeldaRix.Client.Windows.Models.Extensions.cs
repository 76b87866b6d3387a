// Stand-in for the product's drive model extensions: MeldaRix.Client.Windows.Models.Extensions.
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Models.Extensions
{
    /// <summary>
    /// Tells the drive's root containers apart by the ids the server gives them.
    /// </summary>
    public static class ItemExtensions
    {
        public static bool IsFavorites(this Item item)
        {
            return HasId(item, "favorites");
        }

        public static bool IsAllShared(this Item item)
        {
            return HasId(item, "allshared");
        }

        public static bool IsPersonalFolder(this Item item)
        {
            return HasId(item, "box");
        }

        /// <summary>
        /// The connectors container and the groups in it ("c-pcc", "c-o365", ...).
        /// </summary>
        public static bool IsConnectorGroup(this Item item)
        {
            return HasId(item, "connectors") || (item?.Id != null && item.Id.StartsWith("c-", StringComparison.OrdinalIgnoreCase));
        }

        private static bool HasId(Item item, string id)
        {
            return string.Equals(item?.Id, id, StringComparison.OrdinalIgnoreCase);
        }
    }
}

// Stand-in for the product's scoped updates of local items: MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates.
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates
{
    /// <summary>
    /// Changes only the favorite of the item the drive holds under the local id.
    /// </summary>
    public class FavoriteInfoUpdate
    {
        public FavoriteInfoUpdate(uint localId, Item item)
        {
            LocalId = localId;
            Favorite = item.Favorite;
        }

        public uint LocalId { get; }

        public Favorite Favorite { get; }

        public void Apply(Item storedItem)
        {
            storedItem.Favorite = Favorite;
        }
    }
}

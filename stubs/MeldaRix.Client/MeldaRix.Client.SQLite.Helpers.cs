// Stand-in for the product's database helpers: MeldaRix.Client.SQLite.Helpers.
namespace MeldaRix.Client.SQLite.Helpers
{
    public interface IHashHelper
    {
    }
}

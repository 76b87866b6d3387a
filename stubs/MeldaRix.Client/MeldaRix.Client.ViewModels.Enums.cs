// Stand-in for the product's shared view-model enums: MeldaRix.Client.ViewModels.Enums.
namespace MeldaRix.Client.ViewModels.Enums
{
    /// <summary>
    /// Which kinds of share an item must allow.
    /// </summary>
    public enum ShareMode
    {
        Any,
        Email,
        Link
    }
}

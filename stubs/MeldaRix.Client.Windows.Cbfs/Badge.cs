// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Badge.
namespace MeldaRix.Client.Windows.Cbfs.Badge
{
    /// <summary>
    /// The overlay Explorer draws on an item; the extension reads it as its integer value.
    /// </summary>
    public enum Badges
    {
        None = 0,
        Synced = 1,
        Syncing = 2,
        CheckedOut = 3,
        Error = 4
    }
}

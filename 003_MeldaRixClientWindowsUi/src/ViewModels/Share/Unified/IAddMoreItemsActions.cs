namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// What a share window offers for adding more items to the share; handed on to the item list.
    /// </summary>
    public interface IAddMoreItemsActions
    {
    }
}

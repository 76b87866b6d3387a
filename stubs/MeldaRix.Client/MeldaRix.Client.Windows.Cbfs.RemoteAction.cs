// Stand-in for the product's remote action types that the client libraries share with the sync engine: MeldaRix.Client.Windows.Cbfs.RemoteAction.
namespace MeldaRix.Client.Windows.Cbfs.RemoteAction
{
    public enum ItemType
    {
        File,
        Folder
    }
}

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions
{
    public enum FailedActionType
    {
        CreateFolder,
        Delete,
        Download,
        Move,
        Rename,
        Upload
    }

    /// <summary>
    /// A remote action that failed for good and can only be reported to the user.
    /// </summary>
    public class FailedAction
    {
        public FailedAction(FailedActionType actionType, ItemType itemType, string itemName, string actionDescription)
        {
            ActionType = actionType;
            ItemType = itemType;
            ItemName = itemName;
            ActionDescription = actionDescription;
        }

        public FailedActionType ActionType { get; }

        public ItemType ItemType { get; }

        public string ItemName { get; }

        public string ActionDescription { get; }
    }
}

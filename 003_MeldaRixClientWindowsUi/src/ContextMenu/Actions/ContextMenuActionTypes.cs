/*
 * Declares the async context menu action contract and an enum for the kind of items in a
 * selection.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using Analytics = MeldaRix.Client.Core.Services.Analytics;

    public interface IContextMenuAction
    {
        System.Threading.Tasks.Task Execute();
    }

    public enum ItemsSelectionType
    {
        /// <summary>
        /// Each Analytics.Name attribute gives the label reported for that member.
        /// </summary>
        [Analytics.Name("Files")]
        Files,
        [Analytics.Name("Folders")]
        Folders,
        [Analytics.Name("Mix")]
        Mix
    }
}

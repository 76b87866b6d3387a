/*
 * Try-pattern folder selection, returning the chosen path through an out parameter.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IFolderSelectHelper
    {
        bool TrySelectFolder(out string selectedFolder);
    }
}

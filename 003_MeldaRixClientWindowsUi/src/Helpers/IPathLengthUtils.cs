/*
 * Tests whether a full directory path or file path is too long.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IPathLengthUtils
    {
        bool IsDirectoryPathTooLong(string fullDirPath);

        bool IsFilePathTooLong(string fullFilePath);
    }
}

/*
 * Wraps the WinForms open-file dialog for picking several files or one; each call shows its own
 * modal dialog and disposes it before returning.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Shows the open-file dialog with the given filter; cancelling or choosing nothing returns
    /// false.
    /// </summary>
    public class FilesSelectHelper : IFilesSelectHelper
    {
        public bool TryGetFilesSelection(string filter, out IEnumerable<string> files)
        {
            // The out value stays null whenever false is returned, so callers must check the
            // result before using it.
            files = null;
            using (var dialog = new OpenFileDialog { Filter = filter, Multiselect = true })
            {
                // An OK result with an empty selection still counts as no choice.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return false;
                }

                files = dialog.FileNames;
                return true;
            }
        }

        public bool TryGetFileSelection(string filter, out string file)
        {
            file = null;
            using (var dialog = new OpenFileDialog { Filter = filter, Multiselect = false })
            {
                // The single-file case follows the same rule: only OK with a non-empty name
                // counts.
                if (dialog.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(dialog.FileName))
                {
                    return false;
                }

                file = dialog.FileName;
                return true;
            }
        }
    }
}

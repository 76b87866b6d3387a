/*
 * Try-pattern selection of one or many files under a filter string, with results returned through
 * out parameters.
 */
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IFilesSelectHelper
    {
        bool TryGetFilesSelection(string filter, out IEnumerable<string> files);

        bool TryGetFileSelection(string filter, out string file);
    }
}

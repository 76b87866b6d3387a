using System.Threading.Tasks;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The tree of folders to choose for offline sync: the children of the root view model, each
    /// with a check box.
    /// </summary>
    public partial class FolderTreeControl : UserControl
    {
        public FolderTreeControl()
        {
            InitializeComponent();
        }

        public async Task InitAsync(FolderTreeViewModel folderTreeViewModel)
        {
            DataContext = folderTreeViewModel;
            await folderTreeViewModel.LoadAsync();
        }
    }
}

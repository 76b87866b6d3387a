/*
 * Shows a disk usage view model supplied by the caller, which is reset and loaded before it
 * becomes the DataContext.
 */
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DiskUsageControl : UserControl
    {
        public DiskUsageControl()
        {
            InitializeComponent();
        }

        public void Init(DiskUsageViewModel diskUsageViewModel)
        {
            // Reset runs before Load on every Init call, including when the same view model is
            // passed again.
            diskUsageViewModel.Reset();
            diskUsageViewModel.Load();

            DataContext = diskUsageViewModel;
        }

    }
}

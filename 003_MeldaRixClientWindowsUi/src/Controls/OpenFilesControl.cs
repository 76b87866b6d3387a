using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Lists the files open on the drive. Its data context is an OpenFilesViewModel, which follows
    /// the open files while the control is loaded.
    /// </summary>
    public class OpenFilesControl : UserControl
    {
        public OpenFilesControl()
        {
            var list = new ListBox();
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(OpenFilesViewModel.CurrentOpenFiles)));
            Content = list;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as OpenFilesViewModel)?.Load();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as OpenFilesViewModel)?.Unload();
        }
    }
}

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls.DragDrop;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The search box for people to add to a folder. Its search glyph is an adorner, which draws
    /// above everything, so callers take it away while an overlay covers the box.
    /// </summary>
    public class ContactSearchControl : UserControl
    {
        private readonly TextBox searchTextBox;
        private readonly AdornerContentPresenter searchAdorner;

        public ContactSearchControl()
        {
            searchTextBox = new TextBox { Padding = new Thickness(0, 0, 24, 0) };
            Content = searchTextBox;

            var searchIcon = new System.Windows.Controls.Image
            {
                Source = new BitmapImage(ImageResources.Search),
                Width = 18,
                Height = 18,
                IsHitTestVisible = false
            };
            searchAdorner = new AdornerContentPresenter(searchTextBox, searchIcon) { FullSize = false, IsHitTestVisible = false };

            Loaded += (sender, e) => AddAdorner();
            searchTextBox.KeyDown += SearchTextBox_KeyDown;
        }

        /// <summary>
        /// The search runs against the people of the window's view model; the folder itself is
        /// known to that view model already.
        /// </summary>
        public void Load(AddToFolderViewModel viewModel, SfWindowsItemViewModel itemToManage)
        {
            DataContext = viewModel;
        }

        /// <summary>
        /// Enter adds the addresses typed (separated by ';') to the people of the view model, each
        /// once.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !(DataContext is AddToFolderViewModel viewModel))
            {
                return;
            }

            foreach (var contact in FormattedEmailParser.ParseListOfAddresses(searchTextBox.Text))
            {
                if (!viewModel.Contacts.Any(c => c.Email == contact.Email))
                {
                    viewModel.Contacts.Add(contact);
                }
            }

            searchTextBox.Clear();
            e.Handled = true;
        }

        public void AddAdorner()
        {
            var layer = AdornerLayer.GetAdornerLayer(searchTextBox);
            if (layer == null || searchAdorner.Parent != null)
            {
                return;
            }

            // The glyph sits at the right end of the box.
            searchAdorner.LeftOffset = searchTextBox.ActualWidth - 22;
            searchAdorner.TopOffset = (searchTextBox.ActualHeight - 18) / 2;
            layer.Add(searchAdorner);
        }

        public void RemoveAdorner()
        {
            (searchAdorner.Parent as AdornerLayer)?.Remove(searchAdorner);
        }
    }
}

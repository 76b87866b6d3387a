using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    /// <summary>
    /// Shows the note (description) of an item or version; with isEditable the note can be changed
    /// in place.
    /// </summary>
    public class NotesDialog : ModalDialog
    {
        public NotesDialog(INoteProvider noteProvider, bool isEditable)
        {
            DataContext = noteProvider;

            var noteTextBox = new TextBox
            {
                IsReadOnly = !isEditable,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                MinHeight = 80,
                Margin = new Thickness(0, 0, 0, 16)
            };
            noteTextBox.SetBinding(TextBox.TextProperty, new Binding("Description") { Mode = isEditable ? BindingMode.TwoWay : BindingMode.OneWay });

            var closeButton = new BetterButton { Content = AppResources.Close, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 72 };
            closeButton.Click += (sender, e) => Close();

            var layout = new StackPanel();
            layout.Children.Add(new TextBlock { Text = AppResources.Note, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            layout.Children.Add(noteTextBox);
            layout.Children.Add(closeButton);
            Body = layout;
        }
    }
}

/*
 * Holds the id and parameter a page is opened with as plain objects, which BasePage casts to
 * whatever type a page asks for.
 */
namespace MeldaRix.Client.Windows.Ui.Views
{
    public class NavigationContext
    {
        public object NavigationId { get; set; }
        public object NavigationParameter { get; set; }

        public NavigationContext(object id, object parameter)
        {
            this.NavigationId = id;
            this.NavigationParameter = parameter;
        }
    }
}

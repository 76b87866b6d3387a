// Stand-in for the product's clock contract that the app's view models take: MeldaRix.Client.Windows.Ui.Util.Clock.
namespace MeldaRix.Client.Windows.Ui.Util.Clock
{
    public interface IClock
    {
    }
}

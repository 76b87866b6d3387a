// Stand-in for the product's clocks: MeldaRix.Client.Windows.Util.Clock.
using MeldaRix.Client.Windows.Ui.Util.Clock;

namespace MeldaRix.Client.Windows.Util.Clock
{
    public class SystemClock : IClock
    {
    }

    public class RuntimeClock
    {
    }
}

/*
 * Implements the auto check-out contract with Start and Stop that do nothing.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    public class AutoCheckOutServiceDisabled : IAutoCheckOutService
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}

// Stand-in for the product's view-model library: MeldaRix.Client.ViewModels.AutoClosePoller (closes the window of a view model that is no longer visible).
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// Watches a view model's visibility and raises CloseWindow once it goes from visible to not
    /// visible. Polling ends then, or when the view model is no longer in use.
    /// </summary>
    public class AutoClosePoller
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly string LogTag = "[AutoClosePoller]";

        private readonly WeakReference<IAutoCloseViewModel> viewModel;
        private readonly ILogger logger;

        public AutoClosePoller(IAutoCloseViewModel viewModel, ILogger logger)
        {
            this.viewModel = new WeakReference<IAutoCloseViewModel>(viewModel);
            this.logger = logger;
        }

        public event EventHandler CloseWindow;

        public async Task Poll()
        {
            var wasVisible = false;
            while (viewModel.TryGetTarget(out var target))
            {
                var isVisible = target.IsVisible;
                if (wasVisible && isVisible == false)
                {
                    logger.Debug($"{LogTag} View model is no longer visible, closing its window");
                    CloseWindow?.Invoke(target, EventArgs.Empty);
                    return;
                }

                wasVisible = isVisible == true;
                target = null;
                await Task.Delay(PollInterval);
            }
        }
    }
}

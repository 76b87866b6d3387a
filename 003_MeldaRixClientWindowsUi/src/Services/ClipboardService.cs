/*
 * Copies text or a URI's string form to the Windows clipboard by running Clipboard.SetDataObject
 * synchronously on the UI dispatcher inside a retry loop. A failed attempt is logged, followed by
 * a 100 ms pause, up to three attempts in all. The public methods return at once, because the
 * retry task is handed to Forget with the reporting service instead of being awaited.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class ClipboardService : IClipboardService
    {
        private const int ClipboardRetryCount = 3;
        private readonly IReportingService reportingService;

        public ClipboardService(IReportingService reportingService)
        {
            this.reportingService = reportingService;
        }

        public void SetText(string text)
        {
            // The work runs synchronously on the UI thread, so errors raised there reach this
            // retry loop.
            InnerOperation(() => DispatcherHelper.UIDispatcher.Invoke(() => Clipboard.SetDataObject(text)))
                .Forget(reportingService);
        }

        public void SetUri(Uri uri)
        {
            // The URI is converted with ToString() before copying, so the clipboard holds plain
            // text rather than a Uri object.
            InnerOperation(() => DispatcherHelper.UIDispatcher.Invoke(() => Clipboard.SetDataObject(uri.ToString())))
                .Forget(reportingService);
        }

        /// <summary>
        /// Makes at most ClipboardRetryCount (3) attempts and stops at the first success. After
        /// three failures it ends quietly, having logged each error. The 100 ms delay also follows
        /// the final failure.
        /// </summary>
        private async Task InnerOperation(Action clipboardAction)
        {
            int count = 0;
            while (count < ClipboardRetryCount)
            {
                try
                {
                    clipboardAction();
                    break;
                }
                catch (Exception exception)
                {
                    // The logger is fetched from the service locator only when an attempt fails,
                    // because the constructor receives no logger.
                    var logger = ServiceLocator.Current.GetInstance<ILogger>();
                    logger.Error(exception, "[ClipboardService] Copy to Clipboard failed.");
                    count++;
                    await Task.Delay(100);
                }
            }
        }
    }
}

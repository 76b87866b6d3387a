using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    /// <summary>
    /// Reads the application's errors from the Windows event log.
    /// </summary>
    public interface IEventViewerCfWinErrorProvider
    {
        IReadOnlyCollection<CfWinEventViewerError> GetErrors(DateTime lastReadTimeUtc);
    }
}

/*
 * Holds one matching event log entry's description and creation time.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class CfWinEventViewerError
    {
        public string Details { get; set; }
        public DateTime ErrorTime { get; set; }
    }
}

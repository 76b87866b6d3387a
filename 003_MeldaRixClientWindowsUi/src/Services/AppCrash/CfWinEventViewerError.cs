/*
 * Holds one matching event-log error: its description text and its creation time.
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

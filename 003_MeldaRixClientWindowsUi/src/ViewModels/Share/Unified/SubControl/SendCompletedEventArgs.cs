/*
 * Reports whether a send failed and whether the failure was a view-only unsupported exception.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class SendCompletedEventArgs : EventArgs
    {
        public bool SendFailed { get; set; }
        public bool IsViewOnlyUnsupportedException { get; set; }
    }
}

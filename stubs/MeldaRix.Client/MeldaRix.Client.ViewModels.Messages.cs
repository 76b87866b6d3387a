// Stand-in for the product's shared view-model messages: MeldaRix.Client.ViewModels.Messages.
using System;
using System.Collections.ObjectModel;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;

namespace MeldaRix.Client.ViewModels.Messages
{
    public class CheckInCompleteMessage : IOperationMessage
    {
        public CheckInCompleteMessage(File file)
        {
            File = file;
        }

        public File File { get; }

        public MeldaRixOperation Operation => MeldaRixOperation.CheckIn;
    }

    /// <summary>
    /// Asks for the permissions of a folder to be edited.
    /// </summary>
    public class EditAccessControlsMessage
    {
        public EditAccessControlsMessage(ObservableCollection<AccessControlViewModel> accessControls)
        {
            AccessControls = accessControls;
        }

        public ObservableCollection<AccessControlViewModel> AccessControls { get; }
    }

    public class OpenInWebMessage
    {
        public OpenInWebMessage(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class SendLogsStartMessage
    {
    }

    public class SendLogsCompleteMessage
    {
        public SendLogsCompleteMessage(string receiptId)
        {
            ReceiptId = receiptId;
        }

        /// <summary>
        /// Names the upload to support; null when it failed.
        /// </summary>
        public string ReceiptId { get; }
    }
}

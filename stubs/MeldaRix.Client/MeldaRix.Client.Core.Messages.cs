// Stand-in for the product's client core library: the messenger messages (MeldaRix.Client.Core.Messages).
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;

namespace MeldaRix.Client.Core.Messages
{
    /// <summary>
    /// A message that reports the end of an operation on an item.
    /// </summary>
    public interface IOperationMessage
    {
        MeldaRixOperation Operation { get; }
    }

    public class ErrorMessage
    {
        public ErrorMessage(Exception exception, string action = null, object source = null)
        {
            Exception = exception;
            Action = action;
        }

        public Exception Exception { get; }

        /// <summary>
        /// The breadcrumb of the step that failed.
        /// </summary>
        public string Action { get; }
    }

    public class CredentialStatusMessage
    {
        public CredentialStatusMessage(IMeldaRixClient client, User user, Uri resourceUri, CredentialStatus status, Exception exception)
        {
            ResourceUri = resourceUri;
            Status = status;
        }

        public Uri ResourceUri { get; }

        public CredentialStatus Status { get; }
    }

    public class LinkGenerationCompleteMessage
    {
        public LinkGenerationCompleteMessage(Uri uri, IEnumerable<Item> items)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class SendItemsCompleteMessage
    {
        public SendItemsCompleteMessage(IEnumerable<Item> items, bool viaMeldaRix)
        {
            Items = items?.ToList() ?? new List<Item>();
        }

        public IReadOnlyList<Item> Items { get; }
    }

    public class AddToFolderCompleteMessage
    {
        public AddToFolderCompleteMessage(IEnumerable<AccessControl> accessControls, IEnumerable<Folder> folders)
        {
            AccessControls = accessControls?.ToList() ?? new List<AccessControl>();
            Folders = folders?.ToList() ?? new List<Folder>();
        }

        public IReadOnlyList<AccessControl> AccessControls { get; }

        public IReadOnlyList<Folder> Folders { get; }
    }

    public class UpdateAccessControlCompleteMessage
    {
    }

    public class CheckOutCompleteMessage : IOperationMessage
    {
        public CheckOutCompleteMessage(File file)
        {
            File = file;
        }

        public File File { get; }

        public MeldaRixOperation Operation => MeldaRixOperation.CheckOut;
    }

    public class DiscardCheckOutCompleteMessage : IOperationMessage
    {
        public DiscardCheckOutCompleteMessage(File file)
        {
            File = file;
        }

        public File File { get; }

        public MeldaRixOperation Operation => MeldaRixOperation.DiscardCheckOut;
    }

    public class ConnectorAuthCompleteMessage
    {
        public ConnectorAuthCompleteMessage(ConnectorAuthResult result)
        {
            Result = result;
        }

        public ConnectorAuthResult Result { get; }
    }

    /// <summary>
    /// Asks for a sign-in to a connector.
    /// </summary>
    public class ConnectorAuthMessage
    {
        public ConnectorAuthMessage(ConnectorAuthParams connectorAuthParams, bool forceAuth)
        {
            ConnectorAuthParams = connectorAuthParams;
            ForceAuth = forceAuth;
        }

        public ConnectorAuthParams ConnectorAuthParams { get; }

        public bool ForceAuth { get; }
    }

    public class CreateEncryptedEmailCompleteMessage
    {
        public CreateEncryptedEmailCompleteMessage(EncryptedEmail encryptedEmail)
        {
        }
    }

    public class SendEncryptedEmailCompleteMessage
    {
    }

    public class RequestFileCompleteMessage
    {
    }

    public class DriveMountedMessage
    {
    }

    public class LogoutMessage
    {
    }

    public class OpenLinkMessage
    {
        public OpenLinkMessage(string link)
        {
            Link = new WebLink(link);
        }

        public WebLink Link { get; }

        public class WebLink
        {
            public WebLink(string link)
            {
                Link = link;
            }

            public string Link { get; }
        }
    }

    public class ToggleFavoriteMessage
    {
        public ToggleFavoriteMessage(Item item)
        {
            Item = item;
        }

        public Item Item { get; }
    }
}

// Stand-in for the product's transfer models: the base of the transfer queue items (MeldaRix.Client.Windows.Cbfs.Transfer.Models).
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Models
{
    /// <summary>
    /// One transfer a queue holds, under an id of its own.
    /// </summary>
    public abstract class TransferQueueItem
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Why the server refused the transfer, when it did.
        /// </summary>
        public SafeEnum<ExceptionReason> ODataExceptionReason { get; set; }
    }
}

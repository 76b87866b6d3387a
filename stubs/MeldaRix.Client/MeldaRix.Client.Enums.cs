// Stand-in for the product's share results: MeldaRix.Client.Enums.
using System;
using MeldaRix.Api.Client.Exceptions;

namespace MeldaRix.Client.Enums
{
    public enum ShareErrorType
    {
        None,
        Unknown,
        SendCapabilityRequired,
        SendLinkForFilesCapabilityRequired,
        EditableSharesNotSupported,
        InvalidParametersEncountered,
        DeleteFailed,
        UnsupportedFileTypesForViewOnly,
        UnsupportedFileTypesForEdit,
        TooManyItemsToShare
    }

    /// <summary>
    /// How a share request went: success, or the kind of error and what caused it.
    /// </summary>
    public class ShareResult
    {
        public ShareResult(ShareErrorType errorType, Exception errorException, string errorMsg = null)
        {
            ErrorType = errorType;
            ErrorException = errorException;
            ErrorMsg = errorMsg ?? errorException?.Message ?? errorType.ToString();
        }

        public static ShareResult Success => new ShareResult(ShareErrorType.None, null, string.Empty);

        public static ShareResult SendCapabilityRequired => new ShareResult(ShareErrorType.SendCapabilityRequired, null, "Sharing needs the send capability.");

        public ShareErrorType ErrorType { get; }

        public Exception ErrorException { get; }

        public string ErrorMsg { get; }

        public bool IsSuccess => ErrorType == ShareErrorType.None;

        /// <summary>
        /// The HTTP status the server answered with; 0 when there was no server error.
        /// </summary>
        public int ErrorCode => (ErrorException as ODataException)?.ErrorCode ?? 0;

        public static ShareResult UnknownError(Exception exception)
        {
            return new ShareResult(ShareErrorType.Unknown, exception);
        }

        public static ShareResult TooManyItemsToShare(int maxItems, int itemCount)
        {
            return new ShareResult(ShareErrorType.TooManyItemsToShare, null, $"A link can hold {maxItems} items; {itemCount} were chosen.");
        }
    }
}

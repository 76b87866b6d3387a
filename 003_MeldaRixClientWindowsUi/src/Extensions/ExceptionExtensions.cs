using System;
using System.Runtime.InteropServices;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Defines extension methods for the <see cref="System.Exception"/> class
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <code>HRESULT == 2147745892u</code>
        private const uint DV_E_FORMATETC = 0x80040064;

        /// <summary>
        /// A null exception gives a null reason and therefore false.
        /// </summary>
        public static bool IsViewOnlySharingException(this ODataException exception)
        {
            // sometimes the exception may be null
            var reason = exception?.ExceptionReason.Enum;
            if (reason == ExceptionReason.UnsupportedVosFileType || reason == ExceptionReason.UnsupportedVosWithImgFileType)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whether the current exception represents an unsupported format for upload.
        /// </summary>
        /// <returns>True if be the source is <see cref="COMException"/> and corresponds to an unavailable upload format, false otherwise.</returns>
        public static bool IsUnSupportedUploadFormatException(this COMException exception)
        {
            // The HRESULT exceeds int.MaxValue, so it is compared through an unchecked cast to its
            // negative int form. A null exception gives false.
            return exception?.HResult == unchecked((int)DV_E_FORMATETC);
        }
    }
}

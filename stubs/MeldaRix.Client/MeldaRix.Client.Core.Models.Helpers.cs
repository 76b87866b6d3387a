// Stand-in for the product's client core library: model helpers (MeldaRix.Client.Core.Models.Helpers).
using System;
using System.Globalization;

namespace MeldaRix.Client.Core.Models.Helpers
{
    public static class FileSizeHelper
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// E.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string GetFileSizeStringFromBytes(long bytes)
        {
            return Format(bytes, "0.##");
        }

        /// <summary>
        /// E.g. 1536 gives "2 KB".
        /// </summary>
        public static string GetFileSizeStringFromBytesRounded(long bytes)
        {
            return Format(bytes, "0");
        }

        private static string Format(long bytes, string numberFormat)
        {
            double size = Math.Abs(bytes);
            var unit = 0;
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            var sign = bytes < 0 ? "-" : string.Empty;
            return sign + size.ToString(numberFormat, CultureInfo.CurrentCulture) + " " + Units[unit];
        }
    }

    /// <summary>
    /// A loose check of the form name@domain.tld; the server has the last word.
    /// </summary>
    public static class WeakEmailValidation
    {
        public static bool IsValidEmailAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            var trimmed = address.Trim();
            var at = trimmed.IndexOf('@');
            if (at <= 0 || at != trimmed.LastIndexOf('@') || trimmed.IndexOf(' ') >= 0)
            {
                return false;
            }

            var domain = trimmed.Substring(at + 1);
            var dot = domain.LastIndexOf('.');
            return dot > 0 && dot < domain.Length - 1;
        }
    }
}

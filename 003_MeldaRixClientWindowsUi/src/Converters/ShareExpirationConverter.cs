/*
 * Turns a ShareExpiration into a localized phrase. It compares ExpirationDays against the
 * predefined ShareExpiration presets, so any object with a matching day count gets the named label
 * even if it is a different instance. Any other count is formatted into the generic after-X-days
 * text. A null value, or a value that is not a ShareExpiration, returns null.
 */
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Core.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ShareExpirationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ShareExpiration expiration = value as ShareExpiration;

            if (expiration == null)
            {
                return null;
            }
            else if (expiration.ExpirationDays == ShareExpiration.Never.ExpirationDays)
            {
                return AppResources.ShareExpiration_Never;
            }
            else if (expiration.ExpirationDays == ShareExpiration.Year.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAYear;
            }
            else if (expiration.ExpirationDays == ShareExpiration.SixMonths.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterSixMonths;
            }
            else if (expiration.ExpirationDays == ShareExpiration.ThreeMonths.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterThreeMonths;
            }
            else if (expiration.ExpirationDays == ShareExpiration.Month.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAMonth;
            }
            else if (expiration.ExpirationDays == ShareExpiration.Week.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterAWeek;
            }
            else if (expiration.ExpirationDays == ShareExpiration.ThreeDays.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterThreeDays;
            }
            else if (expiration.ExpirationDays == ShareExpiration.OneDay.ExpirationDays)
            {
                return AppResources.ShareExpiration_AfterADay;
            }
            else
            {
                // For a custom count such as 10, the count is passed as the first format argument
                // of ShareExpiration_AfterXDays.
                return string.Format(AppResources.ShareExpiration_AfterXDays, expiration.ExpirationDays);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

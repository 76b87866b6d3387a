/*
 * Multi-binding converter that builds the progress message for a transfer queue row from four
 * values: error flag, transfer status, current message text and transfer type. A failure takes
 * priority over everything else. Uploads then show a saving message with the app title, and
 * otherwise the bound message text passes through unchanged.
 */
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class QueueItemProgressMessageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must supply at least four values in this order. Any type mismatch yields
            // an empty string.
            if (values?[0] is bool && values[1] is TransferStatus && values[2] is string && values[3] is TransferType)
            {
                bool hasError = (bool)values[0];
                TransferStatus status = (TransferStatus)values[1];
                if (QueueItemHelper.HasItemFailed(hasError, status))
                {
                    return AppResources.QueueItemFailedMessage;
                }

                if (TransferTypeExtensions.IsUpload((TransferType)values[3]))
                {
                    return string.Format(AppResources.Queue_Saving, Globals.AppTitle);
                }
                return values[2];
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Maps a ShareAccessLevel to its localized option label for display. Values of any other type
 * return null, and so do enum values that have no case here.
 */
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Api.Client.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ShareAccessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ShareAccessLevel)
            {
                // Each of the four handled levels has its own resource string. A level added to
                // the enum needs its own case here, or the converter returns null for it.
                switch ((ShareAccessLevel)value)
                {
                    case ShareAccessLevel.Anonymous:
                        return AppResources.ShareAccessOption_Anonymous;
                    case ShareAccessLevel.RequireUserInfo:
                        return AppResources.ShareAccessOption_RequireUserInfo;
                    case ShareAccessLevel.RequireLoginEmployeesAndClients:
                        return AppResources.ShareAccessOption_RequireLoginEmployeesAndClients;
                    case ShareAccessLevel.RequireLoginEmployeesOnly:
                        return AppResources.ShareAccessOption_RequireLoginEmployeesOnly;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Applies the same overdue rule as WorkflowOverdueConverter but yields a Visibility, so an overdue
 * indicator shows only for past-due workflows that are in progress or have changes requested. Any
 * other value collapses the indicator.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.ViewModels;
using MeldaRix.Api.Client.Models;
using System.Windows;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class WorkflowOverdueVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is WorkflowViewModel))
            {
                return Visibility.Collapsed;
            }

            WorkflowViewModel model = value as WorkflowViewModel;

            // A due date equal to the current local time is not overdue, because the comparison
            // requires a strictly earlier time.
            if (model.DueDate < DateTime.Now)
            {
                if (model.Status == WorkflowStatus.InProgress || model.Status == WorkflowStatus.RequestedChange)
                {
                    return Visibility.Visible;
                }
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

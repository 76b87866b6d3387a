/*
 * Chooses the Overdue brush for a workflow whose due date has passed and that is still in progress
 * or has changes requested. Everything else gets the Normal brush, including values that are not
 * workflows. Both brushes are set from markup and return null if they are never assigned.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MeldaRix.Client.ViewModels;
using MeldaRix.Api.Client.Models;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class WorkflowOverdueConverter : IValueConverter
    {
        public Brush Normal { get; set; }

        public Brush Overdue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is WorkflowViewModel))
            {
                return Normal;
            }

            WorkflowViewModel model = value as WorkflowViewModel;

            // Comparing against the local DateTime.Now assumes DueDate is local time. A late
            // workflow in any status other than the two below is not flagged.
            if (model.DueDate < DateTime.Now)
            {
                if (model.Status == WorkflowStatus.InProgress || model.Status == WorkflowStatus.RequestedChange)
                {
                    return Overdue;
                }
            }

            return Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

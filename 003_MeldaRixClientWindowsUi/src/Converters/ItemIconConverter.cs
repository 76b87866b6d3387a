/*
 * Resolves the icon bitmap for a bound workflow, API object or file path, and passes each resolved
 * image URI through ItemIconCache.GetBitmapImage. The converter parameter selects the icon size,
 * which defaults to Small when it is missing or of another type. Request-list workflows get a
 * fixed icon, and other workflows are treated like files by their FileName.
 */
using MeldaRix.Api.Client.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Core;
using MeldaRix.Client.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ItemIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ItemIconHelper.IconSize? size;
            // Null and non-IconSize parameters both fall back to Small, so size is never null
            // below and GetValueOrDefault only unwraps it.
            if (parameter == null)
            {
                size = ItemIconHelper.IconSize.Small;
            }
            else if (parameter is ItemIconHelper.IconSize)
            {
                size = (ItemIconHelper.IconSize)parameter;
            }
            else
            {
                size = ItemIconHelper.IconSize.Small;
            }

            var workflow = value as WorkflowViewModel;

            // A WorkflowViewModel whose Workflow is null skips this branch and falls through to
            // the type checks below.
            if (workflow?.Workflow != null)
            {
                // Request lists use a fixed icon id. Other workflows get the icon chosen from the
                // extension of their FileName.
                if (workflow.Workflow.WorkflowType == WorkflowType.RequestList)
                {
                    return ItemIconCache.GetBitmapImage(ItemIconHelper.GetImageUri(ItemIconId.RequestList, size));
                }
                else
                {
                    return ItemIconCache.GetBitmapImage(ItemIconHelper.GetImageFromFilePath(workflow.FileName, size.GetValueOrDefault()));
                }
            }
            else if (value is ODataObject)
            {
                return ItemIconCache.GetBitmapImage(ItemIconHelper.GetImageUri(value as ODataObject, size));
            }
            else if (value is string)
            {
                return ItemIconCache.GetBitmapImage(ItemIconHelper.GetImageFromFilePath((string)value, size.GetValueOrDefault()));
            }

            // Any other value, including null, produces no image.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

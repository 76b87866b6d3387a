using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.DragDrop;
using File = System.IO.File;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Contains <see cref="DragEventArgs"/>, <see cref="IDataObject"/>, and window event drag-drop extension methods.
    /// </summary>
    public static class DragDropExtensions
    {
        /// <summary>
        /// Content elements such as a Run are not Visuals, so the walk climbs their Parent chain
        /// until a Visual is found. Returns null if the chain ends first.
        /// </summary>
        public static Visual ConvertOriginalSourceToVisual(object originalSource)
        {
            switch (originalSource)
            {
                case Visual visual:
                    return visual;
                case FrameworkContentElement contentElement:
                    // Only the topmost element of the original source has its DataContext set properly, so we need to go up the visual tree.
                    return ConvertOriginalSourceToVisual(contentElement.Parent);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The Window framework element of the original source event.
        /// </summary>
        public static FrameworkElement ConvertOriginalSourceToFrameworkElement(object originalSource)
        {
            // Same climb as above, stopping at the first FrameworkElement so its DataContext can
            // be read.
            switch (originalSource)
            {
                case FrameworkElement element:
                    return element;
                case FrameworkContentElement contentElement:
                    // Only the topmost element of the original source has its DataContext set properly, so we need to go up the visual tree.
                    return ConvertOriginalSourceToFrameworkElement(contentElement.Parent);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Helper method to get the <see cref="FrameworkElement.DataContext"/> of the source <see cref="UIElement.DragEnter"/>, <see cref="UIElement.DragLeave"/>...
        /// </summary>
        /// <param name="e">The event arguments object for those events.</param>
        /// <returns>The <see cref="FrameworkElement.DataContext"/> of the element on which the events occurred.</returns>
        public static object GetSourceDataContext(this DragEventArgs e)
        {
            return ConvertOriginalSourceToFrameworkElement(e.OriginalSource)?.DataContext;
        }

        /// <summary>
        /// Helper method to determine whether a specific <see cref="System.IO.File"/> is external to the system.
        /// </summary>
        /// <param name="e">The event arguments object being
        /// </param>
        /// <returns>If the file is not on the same system as the caller method is running from.</returns>
        public static bool IsValidExternalFileSource(this DragEventArgs e)
        {
            // Copy must be among the allowed effects. A null event or missing data also yields
            // false.
            if (e?.Data == null || !e.AllowedEffects.HasFlag(DragDropEffects.Copy))
            {
                return false;
            }

            // Accepts either real file paths or virtual file contents, which are later written out
            // as temp files.
            return e.Data.HasFileDrop() || e.Data.HasDescriptors();
        }

        /// <summary>
        /// Extracts a List of all file system paths from a specified <see cref="DataObject"/>.
        /// </summary>
        /// <param name="datObj">
        /// The data object to extract the file paths from.
        /// </param>
        /// <param name="allowDirectories">
        /// Whether to return directories as well as files.
        /// </param>
        /// <returns>
        /// The list of file paths.
        /// </returns>
        public static List<string> GetExternalFilePaths(this IDataObject datObj, bool allowDirectories = false)
        {
            var filePathsList = new List<string>(0);
            if (datObj == null)
            {
                return new List<string>(0);
            }

            try
            {
                // When both formats are present, real paths win and no temp folder is created.
                if (datObj.HasFileDrop())
                {
                    if (datObj.GetData(DataFormats.FileDrop) is string[] fileDrop)
                    {
                        filePathsList.AddRange(fileDrop);
                    }
                }
                else if (datObj.HasDescriptors())
                {
                    // A fresh folder for each drop. A null path means creation failed and was
                    // already logged.
                    var tmpPath = GetTempPathForExternalFiles();

                    if (tmpPath == null)
                    {
                        return new List<string>(0);
                    }

                    filePathsList.AddRange(DataObjectExtensions.CreateTempFilesFromDescriptors(datObj, tmpPath));

                    // Delete the temp folder if it does not have any items
                    // files/folders will be deleted when the upload is complete or upload is cancelled
                    if (!Directory.EnumerateFileSystemEntries(tmpPath).Any())
                    {
                        Directory.Delete(tmpPath);
                    }
                }
            }
            catch (COMException e)
            {
                // Only COMException is caught here. Other exceptions, such as IO errors from
                // Directory.Delete, reach the caller.
                var logger = ServiceLocator.Current.GetInstance<ILogger>();
                logger.Error(e, "DragDrop: Can't get external file path from source.");
                return new List<string>(0);
            }

            // Drops any path that does not exist and, unless allowDirectories is set, every
            // directory. Example: a drop of one file and one folder returns just the file by
            // default.
            return filePathsList.GetExternalPathsThatExist(allowDirectories).ToList();
        }

        /// <summary>
        /// Extracts a List of all file system names from a specified <see cref="DataObject"/>.
        /// </summary>
        /// <param name="dataObject">
        /// The data object to extract the file paths from.
        /// </param>
        /// <returns>
        /// The list of file paths.
        /// </returns>
        public static List<string> GetExternalFileNames(this IDataObject dataObject)
        {
            // Unlike GetExternalFilePaths, names are returned unfiltered and nothing is written to
            // disk.
            var fileNamesList = new List<string>(0);
            if (dataObject == null)
            {
                return fileNamesList;
            }

            try
            {
                if (dataObject.HasFileDrop())
                {
                    if (dataObject.GetData(DataFormats.FileDrop) is string[] fileDropList)
                    {
                        fileNamesList.AddRange(fileDropList);
                    }
                }
                else if (dataObject.HasDescriptors())
                {
                    // HasDescriptors only checks FileContents. If FileGroupDescriptorW is absent,
                    // stream is null and the result is empty.
                    using var stream = (MemoryStream)dataObject.GetData("FileGroupDescriptorW");
                    var fileDescriptors = stream != null
                        ? FileDescriptorExtensions.LoadFileDescriptors(stream)
                        : null;

                    if (fileDescriptors != null && fileDescriptors.Any())
                    {
                        foreach (var fileDescriptor in fileDescriptors)
                        {
                            fileNamesList.Add(fileDescriptor.cFileName);
                        }
                    }
                }
            }
            catch (COMException e)
            {
                var logger = ServiceLocator.Current.GetInstance<ILogger>();
                logger.Error(e, "DragDrop: Can't get external file names from source.");
                return new List<string>(0);
            }

            return fileNamesList;
        }

        private static IEnumerable<string> GetExternalPathsThatExist(this IEnumerable<string> paths, bool allowDirectories = false)
        {
            return paths.Where(p => File.Exists(p) || (allowDirectories && Directory.Exists(p)));
        }

        private static bool HasFileDrop(this IDataObject datObj)
        {
            // FileDrop carries full paths of files already on disk.
            return datObj.GetDataPresent(DataFormats.FileDrop);
        }

        private static bool HasDescriptors(this IDataObject datObj)
        {
            // FileContents marks virtual files supplied as streams rather than as paths on disk.
            return datObj.GetDataPresent("FileContents");
        }

        /// <summary>
        /// Method to create a temporary directory for file upload from external sources(to store the file/folder which are dropped).
        /// This method will create a temporary directory(folder) in local file system of the meldarix user(For Eg: "<User>\AppData\Local\Temp\MeldaRix\<UserId>\<random-guid>")
        /// or return null if creation fails.Returned path will be used for source path of upload to create this data object in upload service.
        /// </summary>
        /// <returns>String path of the folder created for uploading the external file
        /// Null if an error occurs while creating directory
        /// </returns>
        private static string GetTempPathForExternalFiles()
        {
            var localStorageService = Ioc.ServiceLocator.GetInstance<ILocalStorageService>();
            var user = Ioc.ServiceLocator.GetInstance<IIdentityService>().AppUser;
            // A new GUID per call keeps each drop in its own folder under the user's temp folder.
            var randomId = Guid.NewGuid().ToString();

            try
            {
                var tempDirectoryPathForUser = localStorageService.GetTemporaryFolderForUser(user).FullName;
                var tmpPath = Path.Combine(tempDirectoryPathForUser, randomId);
                if (!Directory.Exists(tmpPath))
                {
                    Directory.CreateDirectory(tmpPath);
                }

                return tmpPath;
            }
            catch (Exception exception)
            {
                // Any failure inside the try, from locating the user's temp folder to creating the
                // directory, is logged and reported as null.
                ServiceLocator.Current.GetInstance<IAppService>().LoggingService.Error(exception, "DragDrop: Unable to create temp directory for upload.");

                return null;
            }
        }
    }
}

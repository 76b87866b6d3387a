// Stand-in for the product's drive settings view model: MeldaRix.Client.Windows.Cbfs.ViewModels.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Cbfs.ViewModels
{
    public interface IFuseSettingsViewModel
    {
        string CurrentMountPoint { get; }

        string SelectedDrive { get; set; }

        bool IsMountPointChanged { get; }

        void Load();

        void Save();

        void RevertDriveSelection();

        void ResetDefaultForUser();

        void UpdateLocalUserProperties();
    }

    /// <summary>
    /// Where the user wants the drive: the choice is kept in the settings ("MountPoint"); without
    /// one the drive goes where the file system provider mounts it.
    /// </summary>
    public class FuseSettingsViewModel : ObservableObject, IFuseSettingsViewModel
    {
        private const string MountPointSetting = "MountPoint";
        private readonly ISettingsProvider settingsProvider;
        private readonly IFilesystemProvider filesystemProvider;
        private string selectedDrive;

        public FuseSettingsViewModel(ISettingsProvider settingsProvider, IFilesystemProvider filesystemProvider)
        {
            this.settingsProvider = settingsProvider;
            this.filesystemProvider = filesystemProvider;
        }

        public string CurrentMountPoint => settingsProvider.TryGetValue(MountPointSetting, out string mountPoint) && !string.IsNullOrEmpty(mountPoint)
            ? mountPoint
            : filesystemProvider.GetCurrentMountPoint().ToString();

        /// <summary>
        /// The drive's place now and the drive letters no disk of the machine uses.
        /// </summary>
        public IEnumerable<string> AvailableDrives => Enumerable.Range('D', 'Z' - 'D' + 1)
            .Select(letter => $"{(char)letter}:\\")
            .Where(drive => !Directory.Exists(drive))
            .Prepend(CurrentMountPoint)
            .Distinct()
            .ToList();

        public string SelectedDrive
        {
            get => selectedDrive;
            set => Set(ref selectedDrive, value);
        }

        /// <summary>
        /// Whether the last Save moved the drive.
        /// </summary>
        public bool IsMountPointChanged { get; private set; }

        public void Load()
        {
            SelectedDrive = CurrentMountPoint;
            IsMountPointChanged = false;
        }

        public void Save()
        {
            IsMountPointChanged = !string.IsNullOrEmpty(SelectedDrive) && SelectedDrive != CurrentMountPoint;
            UpdateLocalUserProperties();
        }

        public void RevertDriveSelection()
        {
            SelectedDrive = CurrentMountPoint;
        }

        public void ResetDefaultForUser()
        {
            settingsProvider.Remove(MountPointSetting);
            settingsProvider.Save();
            SelectedDrive = CurrentMountPoint;
        }

        public void UpdateLocalUserProperties()
        {
            if (string.IsNullOrEmpty(SelectedDrive))
            {
                return;
            }

            settingsProvider[MountPointSetting] = SelectedDrive;
            settingsProvider.Save();
        }
    }
}

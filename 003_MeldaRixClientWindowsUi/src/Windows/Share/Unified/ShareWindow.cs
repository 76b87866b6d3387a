/*
 * Base for the unified share windows. It keeps a window vertically centred as its height changes,
 * unless a caller is positioning it by hand. It also provides the shared actions those windows
 * wire up: opening the email dialog, building the view-all and add buttons under a bundle's item
 * list, and swapping to a single-link window when the view model raises ChangeToSingleShareWindow.
 * The dialogs it opens are modal and owned by this window; the replacement window instead takes
 * this window's position before this window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    public abstract class ShareWindow : BaseWindow
    {
        /// <summary>
        /// Starts true and is overwritten by BindChangeToSingleShareWindowEvent; the value is
        /// passed on to the single-link window.
        /// </summary>
        private bool ShowEmailOption { get; set; } = true;
        
        /// <summary>
        /// Callers set this while placing a window at a copied position, so OnRenderSizeChanged
        /// leaves Top alone.
        /// </summary>
        public bool ManuallyPositioning { set; get; }

        #region Constructors

        protected ShareWindow()
        {
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            // Caps the height at the desktop work area, which excludes the taskbar.
            MaxHeight = SystemParameters.WorkArea.Height;
        }

        #endregion

        #region Public/protected methods

        /// <summary>
        /// Window size changes when the bundle item count changes, adjust Top to keep vertically center aligned;
        /// Left stays the same.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (!ManuallyPositioning && sizeInfo.HeightChanged)
            {
                // Moves Top by half the height change. A shrink from 600 to 500 adds 50 and a
                // growth from 500 to 600 subtracts 50, so the window's centre stays in place.
                Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
            }
        }

        protected async Task ShowEmailDialog(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            var window = new ShareEmailWindow(true);
            // The dialog loads its data before it is given an owner and shown; ShowDialog then
            // blocks until the user closes it.
            await window.Load(sendType, parentFolder, itemsToShare);
            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// The "view all" and "add" buttons under a bundle's item list; "add" shows only while the
        /// list can be changed. fileListPath is the list's binding path from this window's view model.
        /// </summary>
        protected StackPanel ItemListButtons(FileListViewModel fileList, string fileListPath)
        {
            var viewAllButton = new Controls.BetterButton { Content = Ui.Resources.AppResources.Action_ViewAll, MinWidth = 72 };
            viewAllButton.Click += (sender, e) => ShowAllItems(fileList);
            var addItemsButton = new Controls.BetterButton { Content = Ui.Resources.AppResources.Action_Add, MinWidth = 72, Margin = new Thickness(8, 0, 0, 0) };
            // For a path of FileList this binds to FileList.AddMoreItemsVisibility on this
            // window's data context; true shows the button and false collapses it.
            addItemsButton.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(fileListPath + ".AddMoreItemsVisibility") { Converter = new BooleanToVisibilityConverter() });
            // The list view model itself serves as the add-more-items actions that the upload
            // window reports to.
            addItemsButton.Click += (sender, e) => ShowUploadItems(fileList);
            var listButtons = new StackPanel { Orientation = Orientation.Horizontal };
            listButtons.Children.Add(viewAllButton);
            listButtons.Children.Add(addItemsButton);
            return listButtons;
        }

        /// <summary>
        /// Shows every item of the list over this window; items removed there leave the list.
        /// </summary>
        private void ShowAllItems(FileListViewModel fileListViewModel)
        {
            var serviceLocator = Ioc.ServiceLocator;
            // The view-all window gets the list's own ViewItemsControlViewModel instance, which is
            // how removals made there reach the list.
            var viewModel = new ViewAllItemsWindowViewModel(serviceLocator.GetInstance<Client.Services.IAppService>(),
                serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceLocator.GetInstance<Core.Services.IUIDispatcherService>(),
                serviceLocator.GetInstance<Client.Services.IIdentityService>(),
                fileListViewModel.ViewItemsControlViewModel);
            var window = new ViewAllItemsWindow(viewModel) { Owner = this };
            window.ShowDialog();
        }

        /// <summary>
        /// Uploads the files the user picks and adds them to the share through the actions given.
        /// </summary>
        private void ShowUploadItems(IAddMoreItemsActions addMoreItemsActions)
        {
            var window = new UploadItemsWindow { Owner = this };
            // The actions are loaded before ShowDialog because the upload window asks for files as
            // soon as it renders.
            window.LoadInit(addMoreItemsActions);
            window.ShowDialog();
        }

        public void ViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
        {
            // The single-link window is placed at this window's Left and Top with
            // ManuallyPositioning on during Show, then switched off so it recentres on later
            // height changes.
            var window = new ShareLinkWindow(e.SendType, ShareActionType.Link, e.ParentFolder, e.NewItems, ShowEmailOption)
            {
                ManuallyPositioning = true,
                Left = Left,
                Top = Top
            };
            window.Show();
            window.ManuallyPositioning = false;
            Close();
            if (DataContext is ShareViewModelBase shareViewModelBase)
            {
                // Unhooked after closing so the view model no longer reaches this window.
                shareViewModelBase.ChangeToSingleShareWindow -= ViewModel_ChangeToSingleShareWindow;
            }
        }

        protected void BindChangeToSingleShareWindowEvent(bool showEmailOption)
        {
            ShowEmailOption = showEmailOption;
            // Subscribes only when the data context is already a ShareViewModelBase, so this must
            // be called after the data context is set.
            if (DataContext is ShareViewModelBase shareViewModelBase)
            {
                shareViewModelBase.ChangeToSingleShareWindow += ViewModel_ChangeToSingleShareWindow;
            }
        }
        #endregion
    }
}

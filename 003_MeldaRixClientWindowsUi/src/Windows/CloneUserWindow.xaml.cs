/*
 * Lets the user grant people access to a folder by copying an existing user's or group's access
 * control onto them. LoadAsync runs the inherited folder load, copies the source entry's access,
 * loads the search control and then writes a subtitle that names the source. A create-user
 * overlay, opened by the create command, removes the search adorner while it is visible; when it
 * hides, it restores the adorner and hands the new person to AddCreatedUser.
 */
using MeldaRix.Client.Windows.Ui.Controls;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.ViewModels;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Security.Authentication;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Api.Client.Exceptions;
using GalaSoft.MvvmLight.Threading;
using System;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Commands;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class CloneUserWindow : AddPeopleToFolderBaseWindow
	{
		public CloneUserWindow()
		{
			InitializeComponent();
			this.Name = "CloseUserWindow";
			CreateUserOverlay.IsVisibleChanged += CreateUserOverlay_IsVisibleChanged;
			// Goes through the dispatcher helper, which runs the change at once on the UI thread
			// and otherwise queues it there.
			DispatcherHelper.CheckBeginInvokeOnUI(() => DoneButton.Content = AppResources.Action_Clone);
		}

		/// <summary>
		/// Drops the search box adorner while the overlay covers it and restores it when the
		/// overlay hides, taking in the person created there.
		/// </summary>
		private void CreateUserOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue holds the new IsVisible value.
			if ((bool)e.NewValue)
			{
				SearchControl.RemoveAdorner();
			}
			else
			{
				SearchControl.AddAdorner();
				AddCreatedUser(CreateUserOverlay);
			}
		}

		protected override Grid BaseLayoutRoot => LayoutRoot;

		public async Task LoadAsync(SfWindowsItemViewModel folderToManage, AccessControlViewModel contactToClone)
		{
			// The access copy and the search load run only after the inherited load has completed.
			await LoadAsync(folderToManage);
			ViewModel.CommonAccessControl.CopyAccessControl(contactToClone);
			SearchControl.Load(ViewModel, ItemToManage);

			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				var possessiveName = GetUserPossessiveName(contactToClone);
				// The possessive name is also set as the highlighted text, so the subtitle marks
				// the source's name.
				SubTitleTextBlock.Text = string.Format(AppResources.CloneUser_Description, possessiveName, folderToManage.Folder.Name);
				SubTitleTextBlock.HighlightText = possessiveName;
			});
		}

		/// <summary>
		/// Formats a user's full name or a group's name into the possessive resource; any other
		/// principal, or a null entry, gives an empty string.
		/// </summary>
		public string GetUserPossessiveName(AccessControlViewModel acl)
		{
			var possessiveName = string.Empty;
			if (acl.AccessControl?.Principal is Api.Client.Models.User)
			{
				possessiveName = string.Format(AppResources.CloneUser_Description_UserPossesive, ((Api.Client.Models.User)acl.AccessControl.Principal).FullName);
			}
			else if (acl.AccessControl?.Principal is Api.Client.Models.Group)
			{
				possessiveName = string.Format(AppResources.CloneUser_Description_UserPossesive, ((Api.Client.Models.Group)acl.AccessControl.Principal).Name);
			}
			return possessiveName;
		}

		protected override void ExecuteCreateNewUserCommand()
		{
			// Each new contact gets a fresh GUID string as its first argument; company info is
			// required only when the preferences ask for it, and is not required when the
			// preferences are null.
			var contact = new ContactViewModel(Guid.NewGuid().ToString(), ViewModel.AppService, Ioc.Messenger, Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>())
			{
				RequireCompanyInfo = ViewModel.Preferences?.RequireCompanyNameWithUserInfo ?? false,
			};

			CreateUserOverlay.Load(contact);
			this.CreateUserOverlay.Visibility = Visibility.Visible;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using Xunit;
using File = MeldaRix.Api.Client.Models.File;

namespace BackEnd.Tests
{
    /// <summary>
    /// Sharing, file requests and versions, through the in-memory server. It holds the
    /// folder Docs (fo1) with a.docx (f1, a later version f1b), b.pdf (f2) and the folder Plans
    /// (fo2), and the file box (filebox) with c.txt. The account allows links of 30 days at most.
    /// </summary>
    [Collection("ServiceLocator")]
    public class SharingTests
    {
        /// <summary>
        /// The in-memory server behind every service here, given a fixed base URI for the item
        /// URLs.
        /// </summary>
        private readonly InternalMeldaRixClient server = new InternalMeldaRixClient("https://acme.example/sf/v3", null);
        private readonly IMessenger messenger = new Messenger();
        private readonly Clipboard clipboard = new Clipboard();
        private readonly Log log = new Log();
        private readonly IdentityService identity;
        private readonly AppService appService;
        private readonly ItemShareService shareService;
        private readonly Folder docs;
        private readonly File docx;
        private readonly File pdf;
        private readonly Folder plans;
        private readonly File inFileBox;
        /// <summary>
        /// Set by the ItemsUploaded handler that OpenSendWindow attaches, to the success value the
        /// event carries.
        /// </summary>
        private bool closed;

        public SharingTests()
        {
            // The account limits links to 30 days and enables view-only sharing.
            var account = new Account { Subdomain = "acme", Preferences = new AccountPreferences { ShareIDMaxExpirationDays = 30, EnableViewOnly = true } };
            server.CurrentUser = new User { Id = "u1", Email = "ann@acme.example", Account = account };
            // Link and email shares are offered the same three rights.
            var rights = new List<ShareAccessRight>
            {
                new ShareAccessRight { AccessRightType = ShareAccessRightType.FullControl },
                new ShareAccessRight { AccessRightType = ShareAccessRightType.ViewOnline },
                new ShareAccessRight { AccessRightType = ShareAccessRightType.EditOnline }
            };
            // The same list instance is registered for both share types, so a change to one also
            // shows up in the other.
            server.AccessRightRecords[ShareActionType.Link] = rights;
            server.AccessRightRecords[ShareActionType.Email] = rights;

            // Keep gives each item an entity URL and registers it with the server by id.
            docs = Keep(new Folder { Id = "fo1", Name = "Docs", Zone = new Zone { ZoneType = ZoneType.ObrotroManaged } });
            // Two files share stream st1, and f1b has the later creation date, so the version list
            // treats it as newest.
            docx = Keep(new File { Id = "f1", StreamID = "st1", Name = "a.docx", FileName = "a.docx", Parent = docs, CreationDate = new DateTime(2024, 1, 1) });
            Keep(new File { Id = "f1b", StreamID = "st1", Name = "a.docx", FileName = "a.docx", Parent = docs, CreationDate = new DateTime(2024, 2, 1) });
            pdf = Keep(new File { Id = "f2", StreamID = "st2", Name = "b.pdf", FileName = "b.pdf", Parent = docs });
            plans = Keep(new Folder { Id = "fo2", Name = "Plans", FileName = "Plans", Parent = docs });
            // The file box has no parent, and c.txt inside it is what the expiry-saving rule
            // excludes.
            var fileBox = Keep(new Folder { Id = "filebox", Name = "File Box" });
            inFileBox = Keep(new File { Id = "f3", Name = "c.txt", FileName = "c.txt", Parent = fileBox });

            // The app user is the server's current user, and the local user shares the account
            // with its 30-day limit.
            identity = new IdentityService { AppUser = server.CurrentUser, LocalUser = new GlobalDbUser { Id = "u1", Account = account } };
            appService = new AppService(new Lazy<IMeldaRixClient>(() => server), null, null, new Lazy<IReportingService>(() => new Reporting()), new Lazy<ILogger>(() => log));
            shareService = new ItemShareService(server, identity, new RoamingLocalUserService(), new CapabilityService(), log);
        }

        // Jobs. The link windows' view models read the app's resources, which need WPF, so their
        // shares are followed through the service they hand the work to.

        [Fact]
        public async Task ALinkShareOfTheItemsIsStoredWithTheUsersOptions()
        {
            // Options are loaded and then fitted to the items, and only then is the share created.
            var options = await shareService.GetCurrentOptions(ShareActionType.Link);
            shareService.OverrideShareOptionsIfNeeded(options, docs, new List<Item> { docx }, SendType.SendFile);

            var (share, result) = await shareService.CreateShare(docs, new List<Item> { docx }, options, SendType.SendFile);

            Assert.True(result.IsSuccess);
            var stored = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(stored.Id, share.Id);
            Assert.Equal(stored.Uri, share.Uri);
            Assert.Equal("f1", Assert.Single(stored.Items).Id);
            // The stored share refers to the file by its stream rather than by its version id.
            Assert.True(stored.UsesStreamIDs);
            // The expiry is about 30 days from now. Rounding absorbs the time that has passed, for
            // example 29.99 days rounds to 30.
            Assert.Equal(30, (int)Math.Round((stored.ExpirationDate.Value - DateTime.Now).TotalDays));
        }

        [Fact]
        public async Task ARequestIsStoredAndUpdatingItChangesTheStoredRequest()
        {
            var options = await shareService.GetCurrentOptions(ShareActionType.Link);
            var (request, created) = await shareService.CreateRequest(docs, options, SendType.RequestItems);
            var stored = Assert.Single(server.ShareRecords.Values);
            Assert.True(created.IsSuccess);
            Assert.Equal(stored.Uri, request.Uri);
            // With no saved expiry, the request takes the account's 30-day limit.
            Assert.Equal(30, stored.Settings.ExpireAfterNDays);

            options.ExpirationDays = 7;
            // The update changes the same stored record, as Assert.Same below shows, rather than
            // adding a new one.
            var (updated, result) = await shareService.UpdateRequest(request, docs, options, SendType.RequestItems);

            Assert.True(result.IsSuccess);
            Assert.Same(stored, Assert.Single(server.ShareRecords.Values));
            Assert.Equal(7, stored.Settings.ExpireAfterNDays);
            Assert.Equal(stored.Uri, updated.Uri);
        }

        [Fact]
        public async Task TheContextMenuLinkActionsMailTheLinkOfANewShareOrRequest()
        {
            var shareLinks = new List<GetShareLinkCompleteMessage>();
            var requestLinks = new List<GetRequestLinkCompleteMessage>();
            messenger.Register<GetShareLinkCompleteMessage>(this, shareLinks.Add);
            messenger.Register<GetRequestLinkCompleteMessage>(this, requestLinks.Add);
            // The contact service that the send and request view models look recipients up with.
            var contacts = new ContactService(appService, identity);

            // As ShareByEmailAppAction does.
            var send = new WindowsSendItemsViewModel(appService, messenger, contacts, null, clipboard, new CapabilityService(), new Dispatcher(), identity);
            // Loading fills Items from the folder, and the test then replaces them with the two
            // files to share.
            await send.LoadAsync(docs, ShareActionType.Link);
            send.Items.Clear();
            send.Items.AddRange(new Item[] { docx, pdf });
            // GetLinkCommand creates the share and publishes GetShareLinkCompleteMessage with its
            // URI.
            await send.GetLinkCommand.ExecuteAsync();
            var mailed = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(mailed.Uri, Assert.Single(shareLinks).Uri);
            Assert.Equal(new[] { "f1", "f2" }, mailed.Items.Select(i => i.Id));

            // As RequestByEmailAppAction does.
            var request = new WindowsRequestItemsViewModel(appService, messenger, contacts, null, clipboard, new CapabilityService(), new Dispatcher(), identity);
            await request.LoadAsync(docs, ShareActionType.Link);
            request.Items.Clear();
            // A request with an empty item list still creates its own record, which makes two.
            await request.GetLinkCommand.ExecuteAsync();
            Assert.Equal(2, server.ShareRecords.Count);
            Assert.Contains(server.ShareRecords.Values, s => s.Uri == Assert.Single(requestLinks).Uri);
        }

        [Fact]
        public async Task ShareByEmailSendsTheItemsToTheRecipientsThroughTheServer()
        {
            var sent = new List<SendItemsCompleteMessage>();
            messenger.Register<SendItemsCompleteMessage>(this, sent.Add);
            // SendFinished reports whether the send failed.
            var command = new SendByShareEmailCommand(appService, messenger, null);
            SendCompletedEventArgs finished = null;
            command.SendFinished += (sender, e) => finished = e;
            var recipient = new ContactViewModel("bob", appService, messenger, new Dispatcher(), identity) { Contact = new Contact { Email = "bob@example.com" } };
            var information = new SendEmailInformation
            {
                EmailSubject = "Plans",
                EmailMessage = "Have a look",
                ShareOptions = await shareService.GetCurrentOptions(ShareActionType.Email),
                Contacts = new ObservableCollection<ContactViewModel> { recipient }
            };

            // Sends a.docx from Docs to the single recipient in the email information.
            await command.SendShareAsync(new List<Item> { docx }, information, docs);

            Assert.False(finished.SendFailed);
            var share = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(ShareSubType.Email, share.ShareSubType.Enum);
            // Linking to the latest version sends the stream, which the server resolves to its latest version.
            Assert.Equal("f1b", Assert.Single(share.Items).Id);
            // The completion message still carries the item the caller passed in, f1, not the
            // version the server resolved.
            Assert.Equal("f1", Assert.Single(Assert.Single(sent).Items).Id);
        }

        [Fact]
        public async Task TheBundleLinkFollowsTheListAndHandsOverWhenOneFileIsLeft()
        {
            var bundle = new ShareBundleLinkControlViewModel(appService, messenger, new Dispatcher(), identity, shareService, clipboard, log, null, null, new CapabilityService(), null, null);
            ItemsShareChangedEventArgs handover = null;
            bundle.ChangeToSingleShareWindow += (sender, e) => handover = e;

            // Loading three items creates one link at once, and its URL is shown in the link
            // control.
            await bundle.Load(new List<Item> { docx, pdf, plans }, docs, SendType.SendMixed, true);
            var first = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(first.Uri.AbsoluteUri, bundle.BundleLinkControlViewModel.ShareLinkUrl);
            Assert.Equal(new[] { "f1", "f2", "fo2" }, first.Items.Select(i => i.Id).OrderBy(i => i));

            // Removing the folder makes a new link of the two files.
            var list = bundle.FileListViewModel.ViewItemsControlViewModel;
            // Removing an item through the list creates a new share. The old share stays in the
            // records, so exactly one other record must exist.
            list.DeleteCommand.Execute(list.ItemsList.Single(i => i.FileItem.Id == "fo2"));
            var second = server.ShareRecords.Values.Single(s => s != first);
            Assert.Equal(second.Uri.AbsoluteUri, bundle.BundleLinkControlViewModel.ShareLinkUrl);
            Assert.Null(handover);

            // When a single file is left, the bundle hands over to the single-share window with
            // SendFile and the same parent.
            list.DeleteCommand.Execute(list.ItemsList.Single(i => i.FileItem.Id == "f2"));
            Assert.Equal("f1", Assert.Single(handover.NewItems).Id);
            Assert.Equal(SendType.SendFile, handover.SendType);
            Assert.Same(docs, handover.ParentFolder);
        }

        [Fact]
        public void TheBundleWindowOpensItsDialogsForTheListAndHandsOverOnlyForOnePlainFile()
        {
            var dialogs = new List<(SendType, Folder, IList<Item>)>();
            // Records each dialog request instead of opening a window. The same delegate is passed
            // for both dialog parameters.
            ShowDialogDelegate show = (sendType, parent, items) =>
            {
                dialogs.Add((sendType, parent, items));
                return Task.CompletedTask;
            };
            ItemsShareChangedEventArgs handover = null;
            // Builds a new bundle on each call, and all of them write their handover into the same
            // variable.
            ShareBundleControlViewModel Load()
            {
                var bundle = new ShareBundleControlViewModel(appService, messenger, new Dispatcher(), identity, null, null, new CapabilityService(), null, log, show, show);
                bundle.ChangeToSingleShareWindow += (sender, e) => handover = e;
                bundle.Load(new List<Item> { docx, plans }, docs, SendType.SendMixed);
                return bundle;
            }

            // A folder alone is no plain file: the bundle stays, and its email dialog gets the folder.
            var withFolder = Load();
            var list = withFolder.FileListViewModel.ViewItemsControlViewModel;
            // Removing the file leaves only the folder, so no handover happens.
            list.DeleteCommand.Execute(list.ItemsList.Single(i => i.FileItem.Id == "f1"));
            Assert.Null(handover);
            // The email dialog is asked for once, with the mixed send type, the parent and the
            // remaining folder.
            withFolder.SendEmailCommand.Execute(null);
            var (sendType, parent, items) = Assert.Single(dialogs);
            Assert.Equal(SendType.SendMixed, sendType);
            Assert.Same(docs, parent);
            Assert.Equal("fo2", Assert.Single(items).Id);

            var withFile = Load();
            list = withFile.FileListViewModel.ViewItemsControlViewModel;
            // Removing the folder instead leaves one plain file, which triggers the handover.
            list.DeleteCommand.Execute(list.ItemsList.Single(i => i.FileItem.Id == "fo2"));
            Assert.Equal("f1", Assert.Single(handover.NewItems).Id);
            Assert.Equal(SendType.SendFile, handover.SendType);
        }

        [Fact]
        public async Task TheBundleListTakesTheFilesUploadedToItAndTheRemovalsOfItsViewAllWindow()
        {
            ShowDialogDelegate none = (sendType, parent, items) => Task.CompletedTask;
            // Uploads performs each upload straight away, so the uploaded item is known before
            // UploadAsync returns.
            var bundle = new ShareBundleControlViewModel(appService, messenger, new Dispatcher(), identity, new Uploads(server), null, new CapabilityService(), null, log, none, none);
            bundle.Load(new List<Item> { docx, plans }, docs, SendType.SendMixed);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            System.IO.File.WriteAllText(path, "d");

            // The share window hands its list to the upload window, which adds the picked file and closes.
            var upload = new UploadItemsWindowViewModel(appService, messenger, new Dispatcher(), identity);
            var closed = false;
            upload.UploadWindowClose += (sender, e) => closed = true;
            // The upload window is given the bundle's own list, so what it uploads joins the
            // share.
            upload.Load(bundle.FileListViewModel);
            await upload.UploadAsync(new[] { path });
            // The upload has already finished, so the temporary file can be deleted here.
            System.IO.File.Delete(path);
            Assert.True(closed);
            var uploaded = bundle.ItemsToShare.Last();
            // The uploaded file is placed in the share's parent folder, Docs.
            Assert.Same(docs, server.ItemRecords[uploaded.Id].Parent);
            // The new item is appended after the items already in the list.
            Assert.Equal(new[] { "f1", "fo2", uploaded.Id }, bundle.ItemsToShare.Select(i => i.Id));

            // The view-all window shows the same list: what it removes leaves the share.
            var viewAll = new ViewAllItemsWindowViewModel(appService, messenger, new Dispatcher(), identity, bundle.FileListViewModel.ViewItemsControlViewModel);
            var list = viewAll.ViewItemsControlViewModel;
            list.DeleteCommand.Execute(list.ItemsList.Single(i => i.FileItem.Id == "fo2"));
            Assert.Equal(new[] { "f1", uploaded.Id }, bundle.ItemsToShare.Select(i => i.Id));
        }

        [Fact]
        public async Task VersionsListTheFilesStreamNewestFirstWithTheNewestAsCurrent()
        {
            var versions = new VersionsViewModel(docx, appService, null, new CapabilityService(), messenger, new Dispatcher(), identity, null);

            await versions.LoadAsync();

            // Both versions of stream st1 are listed, with the later one first and marked as
            // current.
            Assert.Equal(new[] { "f1b", "f1" }, versions.ItemVersions.Select(v => v.Item.Id));
            Assert.Equal(new[] { true, false }, versions.ItemVersions.Select(v => v.IsCurrent));
            Assert.True(versions.IsLoaded);

            // A request the server fails leaves the list loaded and no longer busy.
            var gone = new File { Id = "gone", StreamID = "st9", Name = "c.docx", FileName = "c.docx", Parent = docs, url = server.EntityUri("Items", "gone") };
            var failed = new VersionsViewModel(gone, appService, null, new CapabilityService(), messenger, new Dispatcher(), identity, null);
            await Assert.ThrowsAsync<ODataException>(failed.LoadAsync);
            // After the failure the view model is no longer busy and counts as loaded.
            Assert.False(failed.IsBusy);
            Assert.True(failed.IsLoaded);
        }

        [Fact]
        public async Task TheShareWindowSendsByEmailThroughTheServerAndClosesWithoutAnError()
        {
            // The returned UiThread collects any exception the windows raise on the UI thread.
            var ui = UseAppLocator();
            var send = await OpenSendWindow(ShareActionType.Link);
            send.SendItemsViewModel.Contacts.Add(Person("bob@example.com"));
            send.SendItemsViewModel.Subject = "Plans";
            send.SendItemsViewModel.Message = "Have a look";

            Assert.True(send.SendCommand.CanExecute());
            // The UI thread runs actions inline, so the share exists and the window is closed as
            // soon as Execute returns.
            send.SendCommand.Execute();

            Assert.True(closed);
            Assert.Empty(ui.Exceptions);
            // Closing resets the view model, which clears SendItemsViewModel.
            Assert.Null(send.SendItemsViewModel);
            var share = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(ShareType.Send, share.ShareType);
            Assert.Same(docs, share.Parent);
            Assert.Equal(new[] { "bob@example.com" }, share.Recipients);
            Assert.Equal("Plans", share.Subject);
            Assert.Equal("Have a look", share.Message);
        }

        [Fact]
        public async Task TheWorkflowWindowStartsTheWorkflowOnTheFileAndClosesWithoutAnError()
        {
            var ui = UseAppLocator();
            var started = new List<WorkflowStartedMessage>();
            messenger.Register<WorkflowStartedMessage>(this, started.Add);
            var workflow = await OpenSendWindow(ShareActionType.Email);
            // The workflow options are replaced with ones whose due date is 30 days ahead.
            workflow.WorkflowOptions = new WorkflowOptionsViewModel(appService, messenger, ui, identity) { Due = DateTime.Now.AddDays(30) };
            workflow.SendItemsViewModel.Contacts.Add(Person("bob@example.com"));

            Assert.True(workflow.StartWorkflowCommand.CanExecute());
            workflow.StartWorkflowCommand.Execute();

            Assert.True(closed);
            Assert.Empty(ui.Exceptions);
            var record = Assert.Single(server.WorkflowRecords.Values);
            Assert.Equal("f1", record.Item.Id);
            Assert.Equal("bob@example.com", Assert.Single(record.Participants).Email);
            // The started message carries the workflow the server recorded.
            Assert.Equal(record.Id, Assert.Single(started).Workflow.Id);
        }

        [Fact]
        public async Task ALinkFromTheContextMenuCarriesTheUsersSavedExpiry()
        {
            var ui = UseAppLocator();
            // The user has a saved expiry of 7 days.
            identity.LocalUser.Send_Expiration = 7;

            // The action creates the link and puts its URI on the clipboard.
            await new ShareByLinkAction(new PermissionService(identity, server), new Reporting(), appService, identity, ui, docs, ImmutableArray.Create<Item>(docx)).Execute();

            var link = Assert.Single(server.ShareRecords.Values);
            Assert.Equal(link.Uri, clipboard.Uri);
            Assert.Equal(7, link.Settings.ExpireAfterNDays);
        }

        // The rules the shares rest on

        [Fact]
        public async Task TheUsersSavedExpiryIsKeptWithinTheAccountLimit()
        {
            // Each pair is a saved expiry and the expected result: 90 is capped at the account's
            // 30, -1 falls back to 30, and 7 is kept.
            foreach (var (saved, expected) in new[] { (90, 30), (-1, 30), (7, 7) })
            {
                identity.LocalUser.Send_Expiration = saved;
                var options = await shareService.GetCurrentOptions(ShareActionType.Link);
                Assert.Equal(expected, options.ExpirationDays);
                // Without a saved right, full control is chosen.
                Assert.Equal(ShareAccessRightType.FullControl, options.ShareAccessRight.AccessRightType.Enum);
            }
        }

        [Fact]
        public async Task TheChosenRightIsFittedToTheItemsAndEditingForcesUnlimitedLatestLinks()
        {
            var options = await shareService.GetCurrentOptions(ShareActionType.Link);
            var edit = options.ShareAccessRights.Single(r => r.AccessRightType == ShareAccessRightType.EditOnline);
            // A download limit of three and a link to a fixed version, so the effect of each
            // override can be seen.
            options.MaxDownloads = options.EffectiveMaxDownloads = 3;
            options.LinkToLatest = false;

            // A PDF cannot be edited online: the choice falls back to full control.
            options.ShareAccessRight = edit;
            // The limit of three survives the fallback, so only the right was changed.
            shareService.OverrideShareOptionsIfNeeded(options, docs, new List<Item> { pdf }, SendType.SendFile);
            Assert.Equal(ShareAccessRightType.FullControl, options.ShareAccessRight.AccessRightType.Enum);
            Assert.Equal(3, options.EffectiveMaxDownloads);

            options.ShareAccessRight = edit;
            // For a Word file the edit right is kept, but it forces a link to the latest version
            // and unlimited downloads (-1).
            shareService.OverrideShareOptionsIfNeeded(options, docs, new List<Item> { docx }, SendType.SendFile);
            Assert.Same(edit, options.ShareAccessRight);
            Assert.True(options.EffectiveLinkToLatest);
            Assert.Equal(-1, options.EffectiveMaxDownloads);

            // A persistent link is never limited.
            options.ShareAccessRight = options.ShareAccessRights.Single(r => r.AccessRightType == ShareAccessRightType.FullControl);
            // The extra true argument asks for a persistent link, and downloads stay unlimited.
            shareService.OverrideShareOptionsIfNeeded(options, docs, new List<Item> { docx }, SendType.SendFile, true);
            Assert.Equal(-1, options.EffectiveMaxDownloads);
        }

        [Fact]
        public async Task EditingOnlineRequiresTheRecipientsLoginAndAnotherRightDropsIt()
        {
            var options = await shareService.GetCurrentOptions(ShareActionType.Link);
            // Links that require an employee login are enabled, so the recipient login option
            // becomes available.
            options.UserAccountPreferences.EnableEmployeeLoginShareLinks = true;
            // The options view model is loaded with the already fitted options, so changing the
            // selected right updates RequireRecipientLogin.
            var shareOptions = new ShareOptionsViewModel(appService, messenger, new UiThread(), identity, shareService);
            shareOptions.Load(docs, new List<Item> { docx }, SendType.SendFile, ShareActionType.Link, options);

            shareOptions.SelectedAccessRight = options.ShareAccessRights.Single(r => r.AccessRightType == ShareAccessRightType.EditOnline);
            Assert.True(shareOptions.RequireRecipientLogin);
            shareOptions.SelectedAccessRight = options.ShareAccessRights.Single(r => r.AccessRightType == ShareAccessRightType.FullControl);
            Assert.False(shareOptions.RequireRecipientLogin);
        }

        [Fact]
        public void ExpiryIsSavedForRequestsAndSendsButNotForFileBoxItems()
        {
            // Expiry is saved for a request without items and for a send with items. It is not
            // saved for a send without items, or when any item is in the file box.
            Assert.True(shareService.ShouldSaveExpirationOptions(docs, null, SendType.RequestItems));
            Assert.True(shareService.ShouldSaveExpirationOptions(docs, new List<Item> { docx }, SendType.SendFile));
            Assert.False(shareService.ShouldSaveExpirationOptions(docs, null, SendType.SendFile));
            Assert.False(shareService.ShouldSaveExpirationOptions(docs, new List<Item> { docx, inFileBox }, SendType.SendFile));
        }

        [Fact]
        public async Task AShareReadsBackItsOptionsAndCannotBeUpdatedOnceExpired()
        {
            var options = await shareService.GetCurrentOptions(ShareActionType.Link);
            // A download limit of three is set before creating the share, so reading it back can
            // be checked.
            options.MaxDownloads = options.EffectiveMaxDownloads = 3;
            var (share, created) = await shareService.CreateShare(docs, new List<Item> { pdf }, options, SendType.SendFile);
            Assert.True(created.IsSuccess);

            // Options read back from the stored share keep the limit of three and the 30-day
            // expiry.
            var readBack = await shareService.GetOptionsFromShare(server.ShareRecords[share.Id]);
            Assert.Equal(3, readBack.MaxDownloads);
            Assert.Equal(30, readBack.ExpirationDays);

            // Expiring the share removes its record from the server.
            Assert.True((await shareService.ExpireShare(share)).IsSuccess);
            Assert.Empty(server.ShareRecords);
            // Updating an expired share fails with InvalidParametersEncountered.
            var (_, updated) = await shareService.UpdateShare(share, docs, new List<Item> { pdf }, options, SendType.SendFile);
            Assert.Equal(ShareErrorType.InvalidParametersEncountered, updated.ErrorType);
        }

        /// <summary>
        /// The app's locator as Ioc.Setup fills it for the share, workflow and request windows and
        /// the context menu, over the in-memory server; Docs lets its items be viewed, downloaded,
        /// sent and uploaded to.
        /// </summary>
        private UiThread UseAppLocator()
        {
            var ui = new UiThread();
            var ioc = new SimpleIoc();
            // The container registers itself as ISimpleIoc so that code resolving from it can find
            // it.
            ioc.Register<ISimpleIoc>(() => ioc);
            ioc.Register<IAppService>(() => appService);
            ioc.Register(() => messenger);
            ioc.Register<IIdentityService>(() => identity);
            ioc.Register<IUIDispatcherService>(() => ui);
            ioc.Register<IClipboardService>(() => clipboard);
            ioc.Register<ICapabilityService>(() => new CapabilityService());
            ioc.Register<IContactService>(() => new ContactService(appService, identity));
            ioc.Register<IViewModelService, ViewModelService>();
            // The transfer queue and internal action service are registered as null.
            ioc.Register<ITransferQueue>(() => null);
            ioc.Register<IInternalActionService>(() => null);
            // Item, folder and workflow actions all go to the in-memory server.
            ioc.Register<IActionService>(() => new ActionService(new ItemActions(server), new FolderActions(server), new WorkflowActions(server)));
            // Registers the view models the share, workflow and request windows resolve.
            new WindowsViewModelProvider().RegisterViewModels(ioc);
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);
            // Each call sets the permissions on the shared Docs folder so the windows allow
            // viewing, downloading, uploading and sending.
            docs.Info = new ItemInfo { Actions = ItemAction.CanView | ItemAction.CanDownload | ItemAction.CanUpload | ItemAction.CanSend };
            return ui;
        }

        /// <summary>
        /// As ShareWindow and CreateWorkflowWindow load their view model for a.docx: a successful
        /// upload closes the window, and closing resets the view model.
        /// </summary>
        private async Task<SendExternalFilesViewModel> OpenSendWindow(ShareActionType actionType)
        {
            // A new key on each call makes the keyed lookup return a new view model instance.
            var key = Guid.NewGuid().ToString();
            var window = CommonServiceLocator.ServiceLocator.Current.GetInstance<SendExternalFilesViewModel>(key);
            await window.LoadAsync(key, new List<Item> { docx }, null, actionType);
            // The handler records the success value in closed and resets the view model, as
            // closing the window does.
            window.ItemsUploaded += (sender, success) =>
            {
                closed = success;
                window.Reset();
            };
            return window;
        }

        private ContactViewModel Person(string email)
        {
            return new ContactViewModel(email, appService, messenger, new Dispatcher(), identity) { Contact = new Contact { Email = email } };
        }

        private T Keep<T>(T item) where T : Item
        {
            // Items are found by id, and their URL is formed from the server's entity URI.
            item.url = server.EntityUri("Items", item.Id);
            server.ItemRecords[item.Id] = item;
            return item;
        }

        /// <summary>
        /// Uploads each file into the server at once, as the drive's queue does when a worker takes it.
        /// </summary>
        private class Uploads : ITransferQueue
        {
            private readonly Transferer transferer;

            /// <summary>
            /// The transferer uploads through a FileUploader on the given server.
            /// </summary>
            public Uploads(IMeldaRixClient server) => transferer = new Transferer(null, new FileUploader(server));

            public TransferQueueItemTask EnqueueExternalUpload(MountPointPath localFilePath, Uri destinationUrl)
            {
                var task = new TransferQueueItemTask(new ExternalUploadQueueItem(localFilePath.ToString(), destinationUrl), TransferType.ExternalUpload, null);
                // Result blocks until the upload is done, so the task is complete before it is
                // returned.
                task.Complete(transferer.Transfer(task).Result);
                return task;
            }

            /// <summary>
            /// Downloads are not performed and return null.
            /// </summary>
            public TransferQueueItemTask EnqueueExternalDownload(MeldaRix.Client.Windows.Models.App.FileSystemFile file, MountPointPath destinationPath, Item rootItem, string rootId) => null;
        }

        /// <summary>
        /// The UI thread: runs each action at once and keeps what it throws, as the app's handler
        /// of the dispatcher's unhandled exceptions does.
        /// </summary>
        private class UiThread : IUIDispatcherService
        {
            public List<Exception> Exceptions { get; } = new List<Exception>();

            public void CheckBeginInvokeOnUI(Action action) => CheckBeginInvokeOnUI(action, UiDispatcherPriority.Normal);

            /// <summary>
            /// The action runs at once, whatever the priority. Anything it throws is kept in
            /// Exceptions instead of reaching the caller.
            /// </summary>
            public void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority)
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Exceptions.Add(exception);
                }
            }
        }

        private class Clipboard : IClipboardService
        {
            public Uri Uri { get; private set; }

            /// <summary>
            /// Keeps only the latest URI, which the link tests compare with the stored share.
            /// </summary>
            public void SetUri(Uri uri) => Uri = uri;
        }
    }
}

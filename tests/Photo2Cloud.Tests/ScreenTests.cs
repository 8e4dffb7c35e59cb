/*
 * Drives the app's screens through a started Phone the way a user would, then checks view-model
 * state, shown messages and database rows after each step. The On helper polls phone.Screen until
 * a view model of the wanted type appears and, optionally, passes a readiness test, so each step
 * waits for the asynchronous navigation of the one before. Accounts and mappings are made through
 * the phone. Extra sent rows are written straight into the database (Db) when a screen needs log
 * or total data. Each test starts its own phone, and a restarted phone still sees what the earlier
 * one saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Shell;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.ViewModels;
using PhoneHost;
using Xunit;
using Db = Photo2Cloud.DL.Photo2Cloud;

namespace Photo2Cloud.Tests
{
    /// <summary>Waits for the screens of a user's path.</summary>
    internal static class On
    {
        /// <summary>
        /// Fixed capture time for the pictures the tests add, so their stored dates don't depend on
        /// when a test runs.
        /// </summary>
        public static readonly DateTime Shot = new DateTime(2013, 1, 2, 10, 10, 10);

        public static T Screen<T>(Phone phone, Func<T, bool> ready = null) where T : class
        {
            // If the screen never becomes a T that passes ready, the test fails with the awaited
            // type's name; a null ready accepts any T. The cast below reads phone.Screen again, so
            // it assumes nothing navigates between the wait and the read.
            Assert.True(phone.WaitFor(() => phone.Screen is T t && (ready == null || ready(t))), "waiting for " + typeof(T).Name);
            return (T)phone.Screen;
        }

        /// <summary>From the main screen to the screen of the account at that index.</summary>
        public static AccountViewModel Account(Phone phone, int index = 0)
        {
            // Waits until the list holds more than index accounts before picking, because picking
            // a row the list hasn't loaded yet would fail; index 0 waits for at least one account.
            phone.Do("Accounts");
            Screen<AccountsViewModel>(phone, v => v.Accounts.Count > index);
            phone.Pick("Accounts", index);
            return Screen<AccountViewModel>(phone);
        }

        public static bool Shown(Phone phone, string text)
        {
            // Any shown message containing text counts, so callers can pass part of a message; it
            // returns false rather than failing, and callers assert on the result.
            return phone.WaitFor(() => phone.Messages.Any(m => m.Contains(text)), 10);
        }
    }

    /// <summary>The account, main and log screens, used from the start as a user does.</summary>
    public class ScreenTests
    {
        [Fact]
        public void LinkingRefusesAnEmptyOrDuplicateNameAndAPickCanBeRetriedAfterARefusal()
        {
            using var phone = Phone.Start();
            phone.LinkAccount("Box", name: "my box");
            phone.Do("Accounts");
            On.Screen<AccountsViewModel>(phone);
            phone.Do("AddAccount");
            On.Screen<SelectTypeViewModel>(phone);
            // Index 1 of the provider list is the provider checked below to be Dropbox.
            phone.Pick("CloudProviders", 1);
            On.Screen<AuthorizationViewModel>(phone);
            // A denied authorization must show its refusal and return to the provider picker;
            // waiting for IsBusy to clear ensures the same provider can be picked again.
            phone.Browse(deny: true);
            Assert.True(On.Shown(phone, "Authorization denied by user!"));
            On.Screen<SelectTypeViewModel>(phone, v => !v.IsBusy);

            phone.Pick("CloudProviders", 1);
            On.Screen<AuthorizationViewModel>(phone);
            phone.Browse();
            AccountViewModel account = On.Screen<AccountViewModel>(phone);
            Assert.Equal("Dropbox", account.AccountType);
            // An empty name is refused first, then the name already used by the account linked
            // above; after both refusals the same AccountViewModel instance is still on screen, so
            // nothing was saved or navigated.
            phone.Set("AccountName", "");
            phone.Do("Save");
            Assert.Contains("Please give a name to the account!", phone.Messages);
            phone.Set("AccountName", "my box");
            phone.Do("Save");
            Assert.Contains("Please change the name as it is used for another account!", phone.Messages);
            Assert.Same(account, phone.Screen);

            phone.Set("AccountName", "my dropbox");
            phone.Do("Save");
            // A valid name returns to the list, which must reach two entries, with the earlier
            // account first.
            AccountsViewModel list = On.Screen<AccountsViewModel>(phone, v => v.Accounts.Count == 2);
            Assert.Equal(new[] { "my box", "my dropbox" }, list.Accounts.Select(a => a.Name));

            // the account asked for goes, whichever account the cloud service holds (none here)
            phone.Get<ITransferService>().DeleteAccount(list.Accounts[0].ID);
            // Only the database is checked here: exactly one account row remains, the one not
            // deleted.
            Assert.Equal("my dropbox", Assert.Single(Db.LoadAccounts()).Name);
        }

        [Fact]
        public void AccountsAreOpenedRenamedViewedAndDeletedWithTheirMappings()
        {
            // first is not in a using block; the phone returned by Restart below is the one
            // disposed.
            Phone first = Phone.Start();
            first.LinkAccount("Box", name: "my box");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            first.Map("my box", "Camera Roll", new string[0]);
            first.Do("Accounts");
            AccountsViewModel list = On.Screen<AccountsViewModel>(first, v => v.Accounts.Count == 1);
            // The list opens in simple view; after ChangeView it offers the basic view. The check
            // after the restart finds SimpleViewMode still false, so the choice survives a
            // restart.
            Assert.True(list.SimpleViewMode);
            first.Do("ChangeView");
            Assert.Equal("switch to basic view", list.ViewText);
            Assert.Equal(Visibility.Visible, list.AdvancedViewModeVisibility);

            first.Pick("Accounts", 0);
            // The single mapping made above shows on the account screen as "1 mapping".
            Assert.Equal("1 mapping", On.Screen<AccountViewModel>(first).AlbumCountLabel);
            first.Do("Save"); // its own name is no duplicate
            On.Screen<AccountsViewModel>(first);
            first.Pick("Accounts", 0);
            On.Screen<AccountViewModel>(first);
            first.Set("AccountName", "renamed");
            first.Back(); // back saves the account too
            // The wait needs both one account and the new name, since the list may briefly show
            // the old name.
            On.Screen<AccountsViewModel>(first, v => v.Accounts.Count == 1 && v.Accounts[0].Name == "renamed");

            using var phone = first.Restart();
            phone.Do("Accounts");
            list = On.Screen<AccountsViewModel>(phone, v => v.Accounts.Count == 1);
            Assert.Equal("renamed", list.Accounts[0].Name);
            Assert.False(list.SimpleViewMode);
            phone.Pick("Accounts", 0);
            On.Screen<AccountViewModel>(phone);
            // The confirmation text is recorded in Messages together with its buttons, and the
            // list then empties, so the delete goes through.
            phone.Do("DeleteAccount");
            Assert.Contains("Confirm: Are you sure you want to delete this account? [OK] [Cancel]", phone.Messages);
            On.Screen<AccountsViewModel>(phone, v => v.Accounts.Count == 0);
            // The account's mapping goes with it: no Account, Album or AlbumContent rows remain.
            Assert.Equal(0, Db.CountTable<Account>());
            Assert.Equal(0, Db.CountTable<Album>());
            Assert.Equal(0, Db.CountTable<AlbumContent>());
        }

        [Fact]
        public void MainScreenShowsTheTotalsAndTogglesIdleAndView()
        {
            using var phone = Phone.Start();
            MainViewModel main = (MainViewModel)phone.Screen;
            // With no account or mapping, starting the service shows this message and leaves it
            // stopped, labelled "start".
            phone.Do("ChangeServiceState");
            Assert.True(On.Shown(phone, "You don't have any account or mapping configured!"));
            Assert.True(phone.WaitFor(() => main.ServiceText == "start" && main.IsStopped));

            phone.LinkAccount("Box", name: "my box");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            phone.Map("my box", "Camera Roll", new string[0]);
            Album album = Db.GetAllAlbums().Single();
            // Two rows are written straight to the database: one sent without error and one sent
            // with error. The expected 500-byte total leaves out the error row's 5 bytes.
            Db.SaveItem(new AlbumContent { AlbumID = album.ID, AlbumName = album.AlbumName, Name = "s.jpg", UploadName = "s", Bytes = 500, Sent = true, New = true, SentDateTime = new DateTime(2013, 1, 5, 10, 20, 0) });
            Db.SaveItem(new AlbumContent { AlbumID = album.ID, AlbumName = album.AlbumName, Name = "e.jpg", UploadName = "e", Bytes = 5, Sent = true, SentError = true, New = true, SentDateTime = new DateTime(2013, 1, 4) });
            // The round trip through the albums screen comes before the wait for the error count
            // to reach "1", after which all totals are read.
            phone.Do("Albums");
            phone.Back();
            Assert.True(phone.WaitFor(() => main.LBL_PhotosError == "1"));
            // The last send is shown as day.month.year and hours:minutes of the successful row's
            // SentDateTime, 5 Jan 2013 10:20.
            Assert.Equal(new[] { "1", "1", "1", "1", "500 bytes", "05.01.2013", "10:20" },
                new[] { main.LBL_Accounts, main.LBL_Mappings, main.LBL_PhotosToSend, main.LBL_PhotosSent, main.LBL_BytesSent, main.LBL_LastDay, main.LBL_LastTime });
            Assert.Equal(Visibility.Visible, main.ErrorsVisibility);

            // IdleText names what the next toggle will do, so it reads "enable idle" once idle
            // detection is disabled. The label is checked at once, while the platform setting is
            // polled with WaitFor.
            phone.Do("ChangeIdleState");
            Assert.Equal("enable idle", main.IdleText);
            Assert.True(phone.WaitFor(() => PhoneApplicationService.Current.UserIdleDetectionMode == IdleDetectionMode.Disabled));
            phone.Do("ChangeIdleState");
            Assert.Equal("disable idle", main.IdleText);
            Assert.True(phone.WaitFor(() => PhoneApplicationService.Current.UserIdleDetectionMode == IdleDetectionMode.Enabled));

            // The main screen has its own view toggle with the same label text as the accounts
            // list.
            phone.Do("ChangeView");
            Assert.False(main.SimpleViewMode);
            Assert.Equal("switch to basic view", main.ViewText);
        }

        /// <summary>
        /// minute both orders the rows (SentDateTime is 10:minute) and names them, as
        /// p&lt;minute&gt;.jpg and u&lt;minute&gt;. Error rows carry ErrorMessage "failed"; the
        /// others carry an empty string.
        /// </summary>
        private static AlbumContent Logged(Album album, int minute, bool error)
        {
            return new AlbumContent
            {
                AlbumID = album.ID, AlbumName = album.AlbumName, Name = "p" + minute + ".jpg", UploadName = "u" + minute, Bytes = 10,
                Sent = true, SentError = error, ErrorMessage = error ? "failed" : "", New = true, SentDateTime = new DateTime(2013, 1, 5, 10, minute, 0)
            };
        }

        [Fact]
        public void LogPagesFiltersResendsAndCleansForOneAlbumAndForAll()
        {
            using var phone = Phone.Start();
            MainViewModel main = (MainViewModel)phone.Screen;
            ICommand gotoLog = main.GotoLogCommand; // read once, as the page's binding does
            phone.LinkAccount("Box", name: "my box");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            Phone.AddPicture("Copy", "a.jpg", On.Shot);
            phone.Map("my box", "Camera Roll", new string[0]);
            phone.Map("my box", "Copy", new string[0]);
            Album roll = Db.GetAlbums("Camera Roll").Single(), copy = Db.GetAlbums("Copy").Single();
            // 25 Camera Roll rows at minutes 0–24, errors where i % 10 == 0 (minutes 0, 10 and
            // 20), plus one Copy row at minute 30.
            Db.SaveItems(Enumerable.Range(0, 25).Select(i => Logged(roll, i, i % 10 == 0)).Append(Logged(copy, 30, false)));

            phone.Do("Albums");
            On.Screen<AlbumsViewModel>(phone, v => v.Albums.Count() == 2);
            phone.Pick("Albums", 0);
            On.Screen<SelectAlbumViewModel>(phone);
            phone.Do("GotoLog");
            LogViewModel log = On.Screen<LogViewModel>(phone);
            // 25 rows at 20 per page make 2 pages, newest first, so u24 opens page 1.
            Assert.Equal(2, log.MaxPageNumber);
            Assert.Equal(Visibility.Visible, log.PanelChangePage);
            Assert.Equal(20, log.Log.Count);
            Assert.Equal("u24", log.Log[0].UploadName);
            // Two NextPage presses still end on page 2, the last page, which holds the remaining
            // five rows.
            phone.Do("NextPage");
            phone.Do("NextPage");
            Assert.Equal(2, log.CurrentPage);
            Assert.Equal(new[] { "u4", "u3", "u2", "u1", "u0" }, log.Log.Select(c => c.UploadName));

            // The filter keeps only error rows: three, on a single page, newest first; the label
            // then offers "show all".
            phone.Do("ChangeLogFilter");
            Assert.Equal(new[] { 1, 1 }, new[] { log.CurrentPage, log.MaxPageNumber });
            Assert.Equal(new[] { "u20", "u10", "u0" }, log.Log.Select(c => c.UploadName));
            Assert.Equal("show all", log.ShowLogText);
            // ResendPhoto with "0" acts on the first shown row, u20. Its database row is reset to
            // unsent, with no error and a null ErrorMessage, and it drops out of the error list,
            // leaving two rows.
            int resent = log.Log[0].ID;
            phone.Do("ResendPhoto", "0");
            AlbumContent row = Db.Album_Content_ById(resent);
            Assert.False(row.Sent || row.SentError || row.ErrorMessage != null);
            Assert.Equal(2, log.Log.Count);

            // The rows leave this album's log, yet the last check finds all 25 still in the
            // database.
            phone.Do("CleanLog");
            Assert.Equal(0, log.MaxPageNumber);
            Assert.Empty(log.Log);
            // Three steps back: log, album picker and albums list, to the main screen.
            phone.Back();
            phone.Back();
            phone.Back();
            On.Screen<MainViewModel>(phone);
            // Running the main screen's SelectionChangedCommand with a hand-built event that
            // selects roll opens that album's log, which stays empty after cleaning.
            phone.Ui(() => main.SelectionChangedCommand.Execute(new SelectionChangedEventArgs(new List<object>(), new List<object> { roll })));
            Assert.Empty(On.Screen<LogViewModel>(phone).Log);
            phone.Back();
            On.Screen<MainViewModel>(phone);
            // The command read before any navigation opens the log for all albums, where only
            // Copy's u30 remains.
            phone.Ui(() => gotoLog.Execute(null));
            log = On.Screen<LogViewModel>(phone);
            Assert.Equal("u30", Assert.Single(log.Log).UploadName);
            phone.Do("CleanLog");
            Assert.Empty(log.Log);
            Assert.Equal(25, Db.Album_Content(roll.ID).Count(c => c.UploadName.StartsWith("u")));
        }
    }
}

/*
 * Checks the data layer's rules through its static methods, each test on an empty database. The
 * constructor points XDG_DATA_HOME at a new temporary folder before the test calls the data layer,
 * and Dispose deletes that folder; this works because the environment variable is process-wide and
 * the assembly turns off parallel test runs. The helpers NewAlbum and Row save an album or a photo
 * row at once, so later rows can use their IDs. The tests cover inserting, updating and deleting,
 * choosing the next photos to upload, totals, the daily trial counter, log paging and log cleanup.
 */
using System;
using System.IO;
using System.Linq;
using Photo2Cloud.BL;
using Xunit;
using Db = Photo2Cloud.DL.Photo2Cloud;

namespace Photo2Cloud.Tests
{
    /// <summary>The data layer's rules, each test on a new database (its own XDG_DATA_HOME).</summary>
    public class DataLayerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder name.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "p2c-dl-" + Guid.NewGuid().ToString("N"));

        public DataLayerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        public void Dispose()
        {
            // Errors while deleting are swallowed, so cleanup never fails a test.
            try { Directory.Delete(home, true); } catch { }
        }

        private static Album NewAlbum(int accountID = 1, string name = "Camera Roll", bool wifi = false, bool power = false, bool dontSync = false)
        {
            var album = new Album { AccountID = accountID, AlbumName = name, WifiOnly = wifi, ExternalPowerOnly = power, DontSync = dontSync };
            Db.SaveItem(album);
            return album;
        }

        /// <summary>
        /// The minute sets the names (IMG9.jpg and u9 for minute 9) and, for sent rows only, the
        /// minute of SentDateTime; unsent rows get DateTime.MinValue. log sets the New flag that
        /// makes a row appear in the log.
        /// </summary>
        private static AlbumContent Row(Album album, bool sent = false, bool error = false, bool queued = false, long bytes = 10, bool log = false, int minute = 0)
        {
            var row = new AlbumContent
            {
                AlbumID = album.ID, AlbumName = album.AlbumName, Name = "IMG" + minute + ".jpg", UploadName = "u" + minute, Bytes = bytes,
                Sent = sent, SentError = error, InQueue = queued, New = log, ErrorMessage = "",
                SentDateTime = sent ? new DateTime(2013, 1, 5, 10, minute, 0) : DateTime.MinValue
            };
            Db.SaveItem(row);
            return row;
        }

        [Fact]
        public void SaveItemInsertsWithANewIdThenUpdatesAndDeleteRemoves()
        {
            var account = new Account { Type = "Box", Name = "Mine" };
            Db.SaveItem(account);
            // The insert assigns a positive ID; the second SaveItem, made with that ID, updates
            // the row instead of adding one, as the single "Renamed" account shows.
            Assert.True(account.ID > 0);
            account.Name = "Renamed";
            Db.SaveItem(account);

            Assert.Equal("Renamed", Assert.Single(Db.LoadAccounts()).Name);
            Album album = NewAlbum(account.ID);
            // "camera roll" finds "Camera Roll", so this lookup by name has to ignore case.
            Assert.Equal(album.ID, Assert.Single(Db.GetAlbums("camera roll")).ID);
            Assert.Equal(album.ID, Assert.Single(Db.GetAlbums(account.ID)).ID);
            Assert.Empty(Db.GetAlbums(account.ID + 1));

            Db.DeleteItem<Account>(account.ID);
            Assert.Equal(0, Db.CountTable<Account>());
            Assert.Null(Db.GetAccount(account.ID));
        }

        [Fact]
        public void NextPhotosAreUnsentAndUnqueuedOfSyncingAlbumsAtMostFive()
        {
            Album album = NewAlbum();
            Album paused = NewAlbum(name: "Paused", dontSync: true);
            Row(album, sent: true);
            Row(album, queued: true);
            Row(paused);
            int[] unsent = Enumerable.Range(1, 7).Select(i => Row(album, minute: i).ID).ToArray();

            // Rows that are already sent or queued, and the row of the album marked DontSync, are
            // skipped. Of the seven unsent rows, only the first five by ID come back.
            var next = Db.GetNextPhotos(true, true, -1, true);

            Assert.Equal(unsent.Take(5), next.Select(j => j.content.ID));
            Assert.All(next, j => Assert.Equal(album.ID, j.album.ID));
            // With the last flag false, nothing is returned, even though rows are waiting.
            Assert.Empty(Db.GetNextPhotos(true, true, -1, false));
        }

        [Fact]
        public void WifiOnlyAndExternalPowerOnlyAlbumsWaitForTheirCondition()
        {
            Album wifi = NewAlbum(name: "W", wifi: true);
            Album power = NewAlbum(name: "P", power: true);
            Row(wifi);
            Row(power);

            // The first flag unlocks Wifi-only albums and the second unlocks power-only albums;
            // with both false, both albums wait.
            Assert.Empty(Db.GetNextPhotos(false, false, -1, true));
            Assert.Equal(wifi.ID, Assert.Single(Db.GetNextPhotos(true, false, -1, true)).album.ID);
            Assert.Equal(power.ID, Assert.Single(Db.GetNextPhotos(false, true, -1, true)).album.ID);
        }

        [Fact]
        public void ManualIdTakesOnlyThatAlbum()
        {
            Album one = NewAlbum(name: "One");
            Album two = NewAlbum(name: "Two");
            Row(one);
            Row(two);

            // An album ID in place of -1 limits the choice to that album.
            Assert.Equal(two.ID, Assert.Single(Db.GetNextPhotos(true, true, two.ID, true)).album.ID);
        }

        [Fact]
        public void TotalsPerAlbumAccountAndAllWithUnknownSizes()
        {
            // On an empty database, LastPhoto is DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, Db.Global_GetDBContent().LastPhoto);
            Album a = NewAlbum(1, "A");
            Album b = NewAlbum(1, "B");
            Album other = NewAlbum(2, "C");
            Row(a, sent: true, bytes: 100, minute: 1);
            Row(a, sent: true, error: true, bytes: 7, minute: 9);
            Row(a, bytes: 30);
            Row(a, queued: true, bytes: 20);
            Row(b, sent: true, bytes: 50, minute: 5);
            Row(other, bytes: -1);

            // Trace for album A: the sent row counts 100 bytes and the sent-with-error row counts
            // only as an error (its 7 bytes are left out). PhotosToSend 2 is the unsent row plus
            // the queued one, and BytesToSend 50 is 30 + 20. LastPhoto is the error row's minute
            // 9.
            DBContent album = Db.Album_GetDBContent(a.ID);
            Assert.Equal((100L, 1, 1, 2, 50L, 1), (album.BytesSent, album.PhotosSent, album.PhotosErrors, album.PhotosToSend, album.BytesToSend, album.PhotosInQueue));
            Assert.Equal(new DateTime(2013, 1, 5, 10, 9, 0), album.LastPhoto);

            // Account 1 adds albums A and B: 100 + 50 bytes sent and two photos; album C belongs
            // to account 2 and is left out.
            DBContent account = Db.Account_GetDBContent(1);
            Assert.Equal((150L, 2, 50L), (account.BytesSent, account.PhotosSent, account.BytesToSend));

            DBContent all = Db.Global_GetDBContent();
            // Across all albums, three photos wait, but one has the unknown size -1, which makes
            // the whole BytesToSend -1 rather than 50 - 1 = 49.
            Assert.Equal((150L, 3, -1L), (all.BytesSent, all.PhotosToSend, all.BytesToSend));
        }

        [Fact]
        public void TrialCounterCountsTodaysUploadsOnly()
        {
            // Yesterday's record of 9 uploads does not count for today.
            Db.SaveItem(new LogTrial { Date = DateTime.Now.AddDays(-1).ToString("yyyyMMdd"), Sent = 9 });
            Assert.Equal(0, Db.GetTodaySentPhotos());

            // IncreaseSent returns today's count after adding one.
            Assert.Equal(1, Db.IncreaseSent());
            Assert.Equal(2, Db.IncreaseSent());
            Assert.Equal(2, Db.GetTodaySentPhotos());
        }

        [Fact]
        public void LogPagesHoldTwentyNewestFirstAndFilterErrors()
        {
            Album a = NewAlbum(name: "A");
            Album b = NewAlbum(name: "B");
            Assert.Equal(0, Db.GetLogPages(-1));
            for (int i = 0; i < 25; i++)
                Row(a, sent: true, error: i % 10 == 0, log: true, minute: i);
            Row(b, sent: true, log: true);
            // This row has no New flag, so it stays out of the log.
            Row(b, sent: true);

            // 25 log rows in A make two pages of 20; all albums hold 26 rows, also two pages; B's
            // single log row makes one page.
            Assert.Equal((2, 2, 1), (Db.GetLogPages(a.ID), Db.GetLogPages(-1), Db.GetLogPages(b.ID)));
            var first = Db.GetLog(a.ID, 1);
            Assert.Equal(20, first.Count);
            // Pages run newest sent time first, so minute 24 opens page 1 and page 2 holds the
            // last five.
            Assert.Equal("u24", first[0].UploadName);
            Assert.Equal(new[] { "u4", "u3", "u2", "u1", "u0" }, Db.GetLog(a.ID, 2).Select(c => c.UploadName));

            Assert.Equal(1, Db.GetLogErrorPages(a.ID));
            // -1 means every album; A's three error rows fill one page, newest first.
            Assert.Equal(new[] { "u20", "u10", "u0" }, Db.GetLogError(-1, 1).Select(c => c.UploadName));
        }

        [Fact]
        public void CleanedRowsLeaveTheLogButStaySent()
        {
            Album a = NewAlbum(name: "A");
            Album b = NewAlbum(name: "B");
            Row(a, sent: true, log: true);
            Row(a, sent: true, error: true, log: true);
            Row(b, sent: true, log: true);

            // Only album A's log is cleared; B keeps its entry.
            Db.CleanLog(a.ID);
            Assert.Equal((0, 0, 1), (Db.GetLogPages(a.ID), Db.GetLogErrorPages(a.ID), Db.GetLogPages(b.ID)));
            Assert.All(Db.Album_Content(a.ID), c => Assert.True(c.Sent));
            // Cleaned rows stay sent, so none of them are picked for upload again.
            Assert.Empty(Db.GetNextPhotos(true, true, -1, true));

            Db.CleanLog();
            Assert.Equal(0, Db.GetLogPages(-1));
            // Cleaning every log leaves the counts: A's sent row and error row still add up to 2.
            Assert.Equal(2, Db.Album_GetDBContent(a.ID).PhotosSent + Db.Album_GetDBContent(a.ID).PhotosErrors);
        }
    }
}

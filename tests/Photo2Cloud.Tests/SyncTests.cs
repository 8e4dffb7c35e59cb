/*
 * Runs the upload service end to end. Pictures are added to phone albums, an account is linked and
 * the albums are mapped through the app, then start is pressed on the main screen and the test
 * waits for the service to stop by itself. Results are read from three places: AlbumContent rows
 * in the database, the files in phone.Cloud.Store, and the messages and labels on the main screen.
 * Device and LicenseInformation settings are static and are changed inside try/finally. The first
 * test turns trial off and then back on, which is the state the trial test runs in without setting
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using CloudServer;
using Microsoft.Phone.Marketplace;
using PhoneHost;
using PhoneStandIn;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models;
using Photo2Cloud.Core.ViewModels;
using Xunit;
using Db = Photo2Cloud.DL.Photo2Cloud;

namespace Photo2Cloud.Tests
{
    /// <summary>The sync service from the main screen: mappings made through the app, uploads answered by CloudServer.</summary>
    public class SyncTests
    {
        /// <summary>
        /// Parts of the service's closing messages, matched with Contains.
        /// </summary>
        private const string NothingLeft = "there are no new photos to send";
        private const string NoNetwork = "there is no internet connection";
        private const string Trial = "limited to 5 uploads daily";

        /// <summary>Pictures IMG_1.jpg .. IMG_n.jpg of n KB, a day apart from 5 Jan 2013.</summary>
        private static void Pictures(string album, int count, int first = 1)
        {
            // Picture i is dated 5 Jan 2013 10:00 plus i days and is 1000 * i bytes. For example,
            // i = 1 gives 6 Jan and 1000 bytes, uploaded as 20130106_100000_IMG_1.jpg.
            for (int i = first; i < first + count; i++)
                Phone.AddPicture(album, "IMG_" + i + ".jpg", new DateTime(2013, 1, 5, 10, 0, 0).AddDays(i), 1000 * i);
        }

        /// <summary>A phone with a Dropbox account "db" (its root folder as destination) mapping each album.</summary>
        private static Phone Mapped(params string[] albums)
        {
            // Each album gets one picture, IMG_1.jpg, before the account is linked and the albums
            // are mapped.
            Phone phone = Phone.Start();
            foreach (string album in albums)
                Pictures(album, 1);
            phone.LinkAccount("Dropbox", name: "db");
            foreach (string album in albums)
                phone.Map("db", album, new string[0]);
            return phone;
        }

        /// <summary>Presses start and waits until the service has stopped by itself; returns what it showed meanwhile.</summary>
        private static List<string> Sync(Phone phone, int seconds = 40)
        {
            // Only messages shown after the press are returned. The wait needs both a new message
            // and the main screen reporting stopped, with 40 seconds by default.
            int shown = phone.Messages.Count;
            phone.Do("ChangeServiceState");
            Assert.True(phone.WaitFor(() => phone.Messages.Count > shown && ((MainViewModel)phone.Screen).IsStopped, seconds));
            return phone.Messages.Skip(shown).ToList();
        }

        private static Dictionary<string, byte[]> CloudFiles(Phone phone, string service)
        {
            // Reads under a lock on the store, the same lock held around the grant changes in the
            // failure test; only files are returned, keyed by name.
            lock (phone.Cloud.Store)
                return phone.Cloud.Store[service].Nodes.Where(n => !n.IsFolder).ToDictionary(n => n.Name, n => phone.Cloud.Store.ReadBlob(n.Blob));
        }

        private static byte[] Picture(string name)
        {
            // Original bytes from the folder named by PHOTO2CLOUD_PICTURES, for Camera Roll
            // pictures only.
            return File.ReadAllBytes(Path.Combine(Environment.GetEnvironmentVariable("PHOTO2CLOUD_PICTURES"), "Camera Roll", name));
        }

        private static List<AlbumContent> Rows()
        {
            // Rows of all albums in ordinal UploadName order. Since upload names begin with date
            // and time, this is time order, and names with the same second fall back to the
            // picture name.
            return Db.GetAllAlbums().SelectMany(a => Db.Album_Content(a.ID)).OrderBy(c => c.UploadName, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void StartSendsEveryPhotoAtMostFivePerBeatThenStopsWithNothingLeft()
        {
            // With trial off, the five-a-day cap can't stop the seven uploads; finally turns it
            // back on.
            LicenseInformation.SetTrialForTests(false);
            try
            {
                using var phone = Phone.Start();
                Pictures("Camera Roll", 7);
                phone.LinkAccount("Dropbox", name: "db");
                phone.Map("db", "Camera Roll", new string[0]);
                var main = (MainViewModel)phone.Screen;
                var queued = new List<(DateTime At, string Thumbnail)>();
                int most = 0;
                // Handles queue changes on the UI thread, logging each add with its time and
                // thumbnail, and the largest queue size seen, so the batching can be checked after
                // the run.
                phone.Ui(() => main.Queue.CollectionChanged += (s, e) =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                        queued.Add((DateTime.Now, main.Queue.Last().ImageUri));
                    most = Math.Max(most, main.Queue.Count);
                });

                // A whole run shows exactly one message, the "nothing left" one.
                Assert.Contains(NothingLeft, Sync(phone).Single());

                int album = Db.GetAllAlbums().Single().ID;
                List<AlbumContent> rows = Rows();
                Assert.Equal(7, rows.Count);
                Assert.All(rows, r => Assert.True(r.Sent && !r.SentError && !r.InQueue && r.New));
                // Each sent row has a thumbnail file at Thumbnails/<album id>/<upload name> in
                // isolated storage.
                Assert.All(rows, r => Assert.True(File.Exists(Path.Combine(IsolatedStorageFile.RootPath, "Thumbnails", album.ToString(), r.UploadName))));
                Dictionary<string, byte[]> cloud = CloudFiles(phone, "dropbox");
                // Cloud file names equal the upload names exactly, and each file's bytes equal the
                // original picture's.
                Assert.Equal(rows.Select(r => r.UploadName), cloud.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.All(rows, r => Assert.Equal(Picture(r.Name), cloud[r.UploadName]));

                // Five go in the first beat, the other two in the next one, five seconds later.
                Assert.Equal(rows.Select(r => "/Thumbnails/" + album + "/" + r.UploadName).OrderBy(u => u), queued.Select(q => q.Thumbnail).OrderBy(u => u));
                // At most five entries sit in the queue at once.
                Assert.InRange(most, 1, 5);
                // The gap between the fifth and sixth additions must lie between 3 and 10 seconds.
                Assert.InRange((queued[5].At - queued[4].At).TotalSeconds, 3, 10);
                Assert.True(phone.WaitFor(() => main.LBL_PhotosSent == "7" && main.LBL_PhotosToSend == "0" && main.Queue.Count == 0));
                // 1000 + 2000 + … + 7000 = 28000 bytes, and 28000 / 1024 = 27.34, shown as "27.34
                // KB".
                Assert.Equal(("0", "27.34 KB", "start"), (main.LBL_PhotosError, main.LBL_BytesSent, main.ServiceText));

                phone.Do("GotoLog");
                Assert.True(phone.WaitFor(() => phone.Screen is LogViewModel log && log.Log.Count == 7));
            }
            finally
            {
                LicenseInformation.SetTrialForTests(true);
            }
        }

        [Fact]
        public void WithoutNetworkTheServiceStopsWithItsMessage()
        {
            using var phone = Mapped("Camera Roll");
            // Network is restored in finally so that later tests run with it.
            Device.NetworkAvailable = false;
            try
            {
                Assert.Contains(NoNetwork, Sync(phone).Single());
            }
            finally
            {
                Device.NetworkAvailable = true;
            }
            // The single row stays unsent.
            Assert.False(Rows().Single().Sent);
        }

        [Fact]
        public void WifiOnlyAndExternalPowerOnlyMappingsWaitAndDontSyncNeverSends()
        {
            using var phone = Phone.Start();
            // Distinct first numbers give each album a different picture: IMG_1, IMG_2 and IMG_3,
            // on different days.
            Pictures("Wifi", 1, 1);
            Pictures("Power", 1, 2);
            Pictures("Never", 1, 3);
            phone.LinkAccount("Dropbox", name: "db");
            phone.Map("db", "Wifi", new string[0], wifiOnly: true);
            phone.Map("db", "Power", new string[0], externalPowerOnly: true);
            phone.Map("db", "Never", new string[0], dontSync: true);
            // Reads the rows afresh on each call and returns Sent for Wifi, Power and Never, in
            // that order.
            Func<(bool, bool, bool)> sent = () => (Rows().Single(r => r.AlbumName == "Wifi").Sent, Rows().Single(r => r.AlbumName == "Power").Sent, Rows().Single(r => r.AlbumName == "Never").Sent);
            try
            {
                Device.WiFiConnected = false;
                // Without Wi-Fi, only the external-power album is sent, since external power is on
                // at this point.
                Assert.Contains(NothingLeft, Sync(phone).Single());
                Assert.Equal((false, true, false), sent());

                Device.WiFiConnected = true;
                Device.ExternalPower = false;
                // With Wi-Fi back but no external power, the Wi-Fi album goes too; the Never album
                // is never sent.
                Assert.Contains(NothingLeft, Sync(phone).Single());
                Assert.Equal((true, true, false), sent());
            }
            finally
            {
                Device.WiFiConnected = true;
                Device.ExternalPower = true;
            }
        }

        [Fact]
        public void PictureAddedLaterIsFoundByTheRebuildAndSent()
        {
            using var first = Mapped("Camera Roll");
            // The first run sends IMG_1. IMG_2, added afterwards, is picked up only once the
            // restarted phone's rows reach two.
            Sync(first);
            Pictures("Camera Roll", 1, 2);
            using var phone = first.Restart();
            Assert.True(phone.WaitFor(() => Rows().Count == 2));

            Assert.Contains(NothingLeft, Sync(phone).Single());
            Assert.Equal(Rows().Select(r => r.UploadName), CloudFiles(phone, "dropbox").Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Both rows are sent without error: the one from the first run and the new one.
            Assert.Equal(2, Rows().Count(r => r.Sent && !r.SentError));
        }

        [Fact]
        public void FailedUploadIsKeptAsAnErrorAndResendingItSendsIt()
        {
            using var phone = Mapped("Camera Roll");
            var main = (MainViewModel)phone.Screen;
            // Removing the access grant from the dropbox store makes the upload fail with 401. The
            // row keeps the server's answer in ErrorMessage, and the failure doesn't count towards
            // today's sent photos.
            List<Grant> grants = phone.Cloud.Store["dropbox"].Grants;
            Grant token;
            lock (phone.Cloud.Store)
            {
                token = grants.Single(g => g.Kind == "access");
                grants.Remove(token);
            }

            Sync(phone);
            AlbumContent failed = Rows().Single();
            Assert.True(failed.Sent && failed.SentError && failed.New);
            Assert.Equal("The server answered 401 (Unauthorized): {\"error\":\"Token is invalid.\"}", failed.ErrorMessage);
            Assert.Equal(0, Db.GetTodaySentPhotos());
            Assert.True(phone.WaitFor(() => main.LBL_PhotosError == "1" && main.ErrorsVisibility == System.Windows.Visibility.Visible));

            lock (phone.Cloud.Store)
                grants.Add(token);
            phone.Do("GotoLog");
            Assert.True(phone.WaitFor(() => phone.Screen is LogViewModel log && log.Log.Count == 1));
            phone.Do("ChangeLogFilter");
            phone.Do("ResendPhoto", "0");
            phone.Back();
            Assert.True(phone.WaitFor(() => phone.Screen is MainViewModel));
            Assert.Contains(NothingLeft, Sync(phone).Single());

            AlbumContent sent = Rows().Single();
            Assert.True(sent.Sent && !sent.SentError);
            Assert.Single(CloudFiles(phone, "dropbox"));
            // The resent upload counts towards today's total.
            Assert.Equal(1, Db.GetTodaySentPhotos());
        }

        [Fact]
        public void TrialStopsAfterFiveUploadsAndRefusesANewStartThatDay()
        {
            using var phone = Phone.Start();
            Pictures("Camera Roll", 6);
            phone.LinkAccount("Dropbox", name: "db");
            phone.Map("db", "Camera Roll", new string[0]);

            // The first message of each run mentions the trial limit. After five uploads the sixth
            // row (Rows().Last(), the latest date) stays unsent, and a second start is refused
            // with the count still 5.
            Assert.Contains(Trial, Sync(phone).First());
            Assert.Equal(5, Rows().Count(r => r.Sent));
            Assert.Equal(5, CloudFiles(phone, "dropbox").Count);

            Assert.Contains(Trial, Sync(phone).First());
            Assert.False(phone.Get<ITransferService>().IsRunning);
            Assert.Equal(5, Db.GetTodaySentPhotos());
            Assert.False(Rows().Last().Sent);
        }

        [Fact]
        public void NewMappingKeepsOnePerDuplicateAndMarksNamesAlreadyInTheCloudFolder()
        {
            using var phone = Phone.Start();
            Pictures("Camera Roll", 3);
            Pictures("Camera Roll/copy", 1, 2);
            Account a = phone.LinkAccount("Dropbox", name: "db");
            ICloudProvider dropbox = phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == "Dropbox");
            // A file named like IMG_1's upload name is put into the Dropbox root first, through an
            // Album built in place with ID 99.
            phone.Send(dropbox.PrepareTransfer(a, new Album { ID = 99, FolderID = "/" }, "20130106_100000_IMG_1.jpg", new MemoryStream(new byte[10])));

            phone.Map("db", "Camera Roll", new string[0]);
            // Mapping then marks IMG_1 as sent with error and reports one skipped photo. The copy
            // folder's IMG_2 has the same name and date as Camera Roll's, so it yields no extra
            // row, leaving three.
            Assert.Contains(phone.Messages, m => m.Contains("will not upload 1 photo because it is already in the cloud folder"));
            List<AlbumContent> rows = Rows();
            Assert.Equal(new[] { "20130106_100000_IMG_1.jpg", "20130107_100000_IMG_2.jpg", "20130108_100000_IMG_3.jpg" }, rows.Select(r => r.UploadName));
            Assert.Equal((true, true, "A photo with the same name already exists in the destination folder"), (rows[0].Sent, rows[0].SentError, rows[0].ErrorMessage));
            Assert.All(rows.Skip(1), r => Assert.False(r.Sent));

            phone.LinkAccount("Dropbox", name: "db2");
            // A second account mapping the same album with overwrite gets all three rows unsent,
            // including the one already in the cloud.
            phone.Map("db2", "Camera Roll", new string[0], overwrite: true);
            int second = Db.GetAllAlbums().Last().ID;
            Assert.Equal(rows.Select(r => r.UploadName), Db.Album_Content(second).Where(r => !r.Sent).Select(r => r.UploadName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(3, Db.Album_Content(second).Count);
        }

        [Fact]
        public void RebuildAddsEachNewPictureOnceAndKeepsTheStoredRows()
        {
            using var first = Phone.Start();
            Pictures("Camera Roll", 1, 2);
            // gone keeps IMG_4's path so that its file can be deleted before the restart.
            string gone = Phone.AddPicture("Camera Roll", "IMG_4.jpg", new DateTime(2013, 1, 9, 10, 0, 0), 4000);
            // Two pictures of one second whose names sort the other way round from their times.
            Phone.AddPicture("Camera Roll", "b.jpg", new DateTime(2013, 1, 20, 10, 0, 0, 100), 100);
            Phone.AddPicture("Camera Roll", "a.jpg", new DateTime(2013, 1, 20, 10, 0, 0, 600), 200);
            first.LinkAccount("Dropbox", name: "db");
            first.Map("db", "Camera Roll", new string[0]);
            Assert.True(first.WaitFor(() => ((TransferService)first.Get<ITransferService>()).RebuiltFinished));
            // The upload names keep whole seconds only, so a.jpg sorts before b.jpg although b.jpg
            // is 500 ms older; the sizes 200 then 100 confirm the order.
            Assert.Equal(new[] { "20130107_100000_IMG_2.jpg", "20130109_100000_IMG_4.jpg", "20130120_100000_a.jpg", "20130120_100000_b.jpg" }, Rows().Select(r => r.UploadName));
            Assert.Equal(new long[] { 2000, 4000, 200, 100 }, Rows().Select(r => r.Bytes));

            // Adds IMG_1, IMG_3 and IMG_5, plus copies of IMG_3 and IMG_5, and deletes IMG_4's
            // file. After the restart each new picture appears once, and IMG_4's row stays
            // although its file is gone: seven rows, none of them sent.
            Pictures("Camera Roll", 1, 1);
            Pictures("Camera Roll", 1, 3);
            Pictures("Camera Roll/copy", 1, 3);
            Pictures("Camera Roll", 1, 5);
            Pictures("Camera Roll/copy", 1, 5);
            File.Delete(gone);
            using var phone = first.Restart();
            Assert.True(phone.WaitFor(() => ((TransferService)phone.Get<ITransferService>()).RebuiltFinished));

            List<AlbumContent> rows = Rows();
            Assert.Equal(Enumerable.Range(1, 5).Select(i => new DateTime(2013, 1, 5 + i).ToString("yyyyMMdd") + "_100000_IMG_" + i + ".jpg").Concat(new[] { "20130120_100000_a.jpg", "20130120_100000_b.jpg" }), rows.Select(r => r.UploadName));
            Assert.Equal(new long[] { 1000, 2000, 3000, 4000, 5000, 200, 100 }, rows.Select(r => r.Bytes));
            Assert.All(rows, r => Assert.False(r.Sent));
        }

        [Fact]
        public void UploadsAnsweredCreatedCountAsSentEachWithItsOwnBytes()
        {
            using var phone = Phone.Start();
            Pictures("Camera Roll", 4);
            Account a = phone.LinkAccount("Picasa", name: "pic");
            // The Picasa folder is created under the account's UserID and then mapped by its name.
            phone.Call(s => s.CreateFolder(a.UserID, a, "Holidays", "public"));
            phone.Map("pic", "Camera Roll", new[] { "Holidays" });

            Assert.Contains(NothingLeft, Sync(phone).Single());
            List<AlbumContent> rows = Rows();
            Assert.All(rows, r => Assert.True(r.Sent && !r.SentError));
            // Picasa uploads are stored under "google", keyed by upload name.
            Dictionary<string, byte[]> cloud = CloudFiles(phone, "google");
            Assert.All(rows, r => Assert.Equal(Picture(r.Name), cloud[r.UploadName]));
        }
    }
}

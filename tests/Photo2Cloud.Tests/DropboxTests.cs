/*
 * Checks the Dropbox provider end to end. Each test starts its own Phone with Phone.Start inside a
 * using and signs in through LinkAccount. It then asks the app's ICloudService for listings and
 * folders through phone.Call, or sends an upload built by the provider's PrepareTransfer through
 * phone.Send. Folders made by CreateFolder stay on the server for the rest of the test, so later
 * listings see them and the calls must run in the order written.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Phone.BackgroundTransfer;
using PhoneHost;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using Xunit;

namespace Photo2Cloud.Tests
{
    /// <summary>The Dropbox provider's jobs, through the app's CloudService, against CloudServer.</summary>
    public class DropboxTests
    {
        [Fact]
        public void SignInGivesAnAccountWithTokenSecretAndUid()
        {
            using var phone = Phone.Start();
            Account a = phone.LinkAccount("Dropbox");

            Assert.Equal("Dropbox", a.Type);
            Assert.NotEmpty(a.Token);
            Assert.NotEmpty(a.Secret);
            Assert.Equal("12345678", a.UserID);
            // Dropbox accounts get Expires set to DateTime.MaxValue, so they never count as
            // expired, unlike the Google accounts, which expire within the hour.
            Assert.Equal(DateTime.MaxValue, a.Expires);
        }

        [Fact]
        public void ListsTheRootAndASubFolderWithItsBackEntry()
        {
            using var phone = Phone.Start();
            Account a = phone.LinkAccount("Dropbox");
            phone.Call(s => s.CreateFolder("/", a, "Trips", ""));
            // The parent here is /Trips, so this call relies on the one before it having made that
            // folder.
            phone.Call(s => s.CreateFolder("/Trips", a, "Rome", ""));

            CloudAnswer root = phone.Call(s => s.ListFolderItems("/", a));
            Item trips = Assert.Single(root.Items);
            // The root shows only its direct child Trips, not the nested Rome, and has no back
            // entry; Path holds the parent folder, /, not the item's full path.
            Assert.Equal(("Trips", "/", true, false), (trips.Name, trips.Path, trips.Is_Folder, trips.Is_BackFolder));

            // The folder browser joins Path and Name to go in, and cuts the back entry's Path.
            CloudAnswer sub = phone.Call(s => s.ListFolderItems("/Trips", a));
            Assert.Equal("/Trips", sub.FolderName);
            // The back entry ... is listed first, ahead of the real children.
            Assert.Equal(new[] { "...", "Rome" }, sub.Items.Select(i => i.Name));
            Assert.True(sub.Items[0].Is_BackFolder && sub.Items[0].Is_Folder);
            Assert.All(sub.Items, i => Assert.Equal("/Trips", i.Path));
        }

        [Fact]
        public void CreatedFolderIsReportedByItsPathAndListed()
        {
            using var phone = Phone.Start();
            Account a = phone.LinkAccount("Dropbox");

            CloudAnswer created = phone.Call(s => s.CreateFolder("/", a, "New Album", ""));
            // Created holds the full path of the new folder, the parent plus the name, and the
            // next listing uses that same string as the folder id.
            Assert.Equal("/New Album", created.Created);

            CloudAnswer listed = phone.Call(s => s.ListFolderItems(created.Created, a));
            Assert.Equal("/New Album", listed.FolderName);
            // An empty folder lists just its back entry.
            Assert.True(Assert.Single(listed.Items).Is_BackFolder);
        }

        [Fact]
        public void UploadFromPrepareTransferIsListedWithItsSize()
        {
            using var phone = Phone.Start();
            Account a = phone.LinkAccount("Dropbox");
            phone.Call(s => s.CreateFolder("/", a, "Camera", ""));
            ICloudProvider dropbox = phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == "Dropbox");
            // 5000 bytes whose values run 0 to 255 over and over as the byte cast wraps; the
            // listing below checks this size.
            var photo = new MemoryStream(Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());

            BackgroundTransferRequest sent = phone.Send(dropbox.PrepareTransfer(a, new Album { ID = 1, FolderID = "/Camera" }, "20130105_101500_IMG 1.jpg", photo));
            Assert.Equal("POST", sent.Method);
            Assert.Equal(200L, sent.StatusCode);

            // The predicate skips the back entry and any folder, leaving just the uploaded file.
            Item file = Assert.Single(phone.Call(s => s.ListFolderItems("/Camera", a)).Items, i => !i.Is_Folder);
            Assert.Equal(("20130105_101500_IMG 1.jpg", "/Camera", 5000L), (file.Name, file.Path, file.Bytes));
        }

        [Fact]
        public void RefusedSignInIsReportedAsDenied()
        {
            using var phone = Phone.Start();

            Assert.Null(phone.LinkAccount("Dropbox", deny: true));
            Assert.Contains(phone.Messages, m => m.Contains("Authorization denied by user!"));
        }

        [Fact]
        public void ErrorBodyOfAnUnknownTokenIsPassedOn()
        {
            using var phone = Phone.Start();
            var stranger = new Account { Type = "Dropbox", Name = "x", Token = "unknown", Secret = "s", UserID = "1" };

            Assert.Equal("Token is invalid.", phone.Call(s => s.ListFolderItems("/", stranger)).Error);
        }
    }
}

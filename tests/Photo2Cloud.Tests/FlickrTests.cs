/*
 * Checks the Flickr provider through the app's ICloudService and also reads and seeds
 * phone.Cloud.Store["flickr"] directly. Find looks up stored nodes by id or by a named value, and
 * Add puts collections and sets on the server that the app never created. The Flickr root has
 * folder id "0" and is shown as My Flickr; the Upload helper sends photos there, and the set tests
 * rely on that photo.
 */
using System;
using System.IO;
using System.Linq;
using CloudServer;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using PhoneHost;
using Xunit;

namespace Photo2Cloud.Tests
{
    public class FlickrTests
    {
        /// <summary>
        /// Builds the upload for the Flickr root, FolderID "0", from a seven-byte body, sends it
        /// and returns the finished request; tests read its StatusCode and the stored Size of 7.
        /// </summary>
        private static BackgroundTransferRequest Upload(Phone phone, Account account, string name)
        {
            ICloudProvider flickr = phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == "Flickr");
            var album = new Album { ID = 3, AccountID = account.ID, FolderID = "0", FolderName = "My Flickr" };
            return phone.Send(flickr.PrepareTransfer(account, album, name, new MemoryStream(new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 })));
        }

        [Fact]
        public void SignInGivesAFilledAccount()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Flickr");

            Assert.Equal("Flickr", account.Type);
            Assert.Equal("photo2cloud", account.Name);
            Assert.Equal("35468159852@N01", account.UserID);
            // The token is found among the server's stored token values, so the account keeps the
            // token the server issued.
            Assert.NotNull(phone.Cloud.Store["flickr"].Find("token", account.Token));
            Assert.Equal(DateTime.MaxValue, account.Expires);
        }

        [Fact]
        public void RefusedSignInIsReported()
        {
            using var phone = Phone.Start();

            Assert.Null(phone.LinkAccount("Flickr", deny: true));
            // Unlike the Dropbox test, the message must equal this text exactly.
            Assert.Contains("Authorization denied by user!", phone.Messages);
        }

        [Fact]
        public void ListsTheRootAndACollectionWithTheBackEntry()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Flickr");
            ServiceData flickr = phone.Cloud.Store["flickr"];
            // Extra["kind"] marks Trips as a collection and Rome, below, as a set; ParentId "0"
            // puts Trips at the root, and Rome's ParentId puts it inside Trips.
            Node trips = flickr.Add(new Node { Id = "35468159-72157", ParentId = "0", Name = "Trips", IsFolder = true, User = account.UserID, Extra = { ["kind"] = "collection" } });
            flickr.Add(new Node { ParentId = trips.Id, Name = "Rome", IsFolder = true, User = account.UserID, Extra = { ["kind"] = "set", ["primary"] = "", ["photos"] = "", ["description"] = "" } });

            CloudAnswer root = phone.Call(s => s.ListFolderItems("0", account));
            Assert.Equal("My Flickr", root.FolderName);
            // Rome is listed at the root although its parent is Trips, and it comes before Trips
            // though it was added after it.
            Assert.Equal(new[] { "Rome", "Trips" }, root.Items.Select(i => i.Name));
            Assert.All(root.Items, i => Assert.True(i.Is_Folder && !i.Is_BackFolder));

            CloudAnswer sub = phone.Call(s => s.ListFolderItems(trips.Id, account));
            Assert.Equal("Trips", sub.FolderName);
            Assert.Equal(new[] { "...", "Rome" }, sub.Items.Select(i => i.Name));
            Assert.True(sub.Items[0].Is_BackFolder && sub.Items[0].Is_Folder);
            // The back entry's Id is "0", the parent of Trips, so opening it returns to the root.
            Assert.Equal("0", sub.Items[0].Id);
        }

        [Fact]
        public void UploadIsListedInTheRoot()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Flickr");

            BackgroundTransferRequest sent = Upload(phone, account, "20130105_101500_beach.jpg");

            Assert.Equal(200, sent.StatusCode);
            Item photo = phone.Call(s => s.ListFolderItems("0", account)).Items.Single();
            Assert.Equal("20130105_101500_beach.jpg", photo.Name);
            Assert.False(photo.Is_Folder);
            // Modified is the upload time, within five minutes of now, not the time written in the
            // file name.
            Assert.True(Math.Abs((photo.Modified - DateTime.Now).TotalMinutes) < 5);
            Assert.Equal(7, phone.Cloud.Store["flickr"].Find(photo.Id).Size);
        }

        [Fact]
        public void CreatedSetIsListed()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Flickr");
            // Creating a set needs a photo to exist, as the next test shows, so one is uploaded
            // first; it then appears inside the new set.
            Upload(phone, account, "a.jpg");

            CloudAnswer created = phone.Call(s => s.CreateFolder("0", account, "Holidays", "public"));
            CloudAnswer set = phone.Call(s => s.ListFolderItems(created.Created, account));

            Assert.Equal("Holidays", set.FolderName);
            Assert.Equal(new[] { "...", "a.jpg" }, set.Items.Select(i => i.Name));
            // The new set is also listed at the root, under the id that CreateFolder returned.
            Assert.Contains(phone.Call(s => s.ListFolderItems("0", account)).Items, i => i.Id == created.Created && i.Is_Folder);
        }

        [Fact]
        public void CreatingASetWithoutAnyPhotoPassesOnTheRefusal()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Flickr");

            CloudAnswer r = phone.Call(s => s.CreateFolder("0", account, "Empty", "public"));

            Assert.Null(r.Created);
            Assert.Contains("Photo not found", r.Error);
        }

        [Fact]
        public void UnknownTokenPassesOnTheErrorBody()
        {
            using var phone = Phone.Start();
            // Expires is DateTime.MaxValue, so the account is not expired and only the token is
            // wrong.
            var account = new Account { Type = "Flickr", Token = "unknown", UserID = "35468159852@N01", Expires = DateTime.MaxValue };

            CloudAnswer r = phone.Call(s => s.ListFolderItems("0", account));

            Assert.Null(r.Items);
            // On failure Items stays null and Error carries the server's JSON body unchanged.
            Assert.Equal("{\"stat\":\"fail\",\"code\":98,\"message\":\"Invalid auth token\"}", r.Error);
        }
    }
}

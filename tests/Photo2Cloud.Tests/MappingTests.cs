/*
 * Drives the mapping screens as a user would: phone.Do presses a command, Set fills a field, Pick
 * selects a list item and Back leaves the screen. On.Screen waits until the screen shown has the
 * given view model and meets the predicate. Results are checked on screen and in the database
 * through the Db alias, where each mapping is an Album row and each device photo in it an
 * AlbumContent row with its Sent flags.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.ViewModels;
using PhoneHost;
using Xunit;
using Db = Photo2Cloud.DL.Photo2Cloud;

namespace Photo2Cloud.Tests
{
    /// <summary>The mapping screens: new mapping, folder browser, edit, rebuild, delete.</summary>
    public class MappingTests
    {
        /// <summary>
        /// Waits until the folder browser has finished loading and shows the given path, so Items
        /// is complete when read.
        /// </summary>
        private static FolderBrowserViewModel Browser(Phone phone, string path)
        {
            return On.Screen<FolderBrowserViewModel>(phone, b => !b.IsBusy && b.CurrentPath == path);
        }

        /// <summary>
        /// Opens the account screen, starts a new mapping and waits until the device albums are
        /// loaded and the first one is selected.
        /// </summary>
        private static SelectAlbumViewModel NewMapping(Phone phone)
        {
            On.Account(phone);
            phone.Do("AddAlbum");
            return On.Screen<SelectAlbumViewModel>(phone, s => s.Albums != null && s.SelectedIndex == 0);
        }

        [Fact]
        public void NewMappingThroughTheFolderBrowserCountsPhotosAlreadyInTheFolder()
        {
            using var phone = Phone.Start();
            Account account = phone.LinkAccount("Box", name: "my box");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            Phone.AddPicture("Camera Roll", "b.jpg", On.Shot);
            NewMapping(phone);
            phone.Do("SaveAlbum");
            Assert.Contains("Please select the destination folder!", phone.Messages);

            phone.Do("SelectDestination");
            Assert.Empty(Browser(phone, "All Files").Items);
            phone.Do("CreateFolder");
            On.Screen<CreateFolderViewModel>(phone);
            phone.Set("FolderName", "a:b");
            phone.Do("Confirm");
            // A name with a colon is refused, and the create-folder screen stays open for another
            // try.
            Assert.True(On.Shown(phone, "The folder name cannot contain the following characters"));
            Assert.IsType<CreateFolderViewModel>(phone.Screen);
            phone.Set("FolderName", "Trips");
            phone.Do("Confirm");
            Browser(phone, "Trips");
            ICloudService service = phone.Get<ICloudService>();
            // Uploads straight through the provider into the folder the browser now shows,
            // service.Album.FolderID. The file name is On.Shot's timestamp prefix plus a.jpg, so
            // it matches device photo a.jpg and the save below counts it as already in the cloud.
            phone.Send(service.GetCloudProviders().First(p => p.Name == "Box").PrepareTransfer(account,
                new Album { ID = 99, FolderID = service.Album.FolderID }, On.Shot.ToString("yyyyMMdd_HHmmss_") + "a.jpg", new MemoryStream(new byte[100])));
            // Item 0 of Trips is the back entry, leading to All Files, and item 0 there is Trips;
            // this round trip reloads Trips with two items, the back entry and the upload.
            phone.Pick("Items", 0);
            Browser(phone, "All Files");
            phone.Pick("Items", 0);
            Assert.Equal(2, Browser(phone, "Trips").Items.Count);
            phone.Do("ConfirmFolder");
            Assert.Equal("Trips", On.Screen<SelectAlbumViewModel>(phone).Destination);
            phone.Do("SaveAlbum");
            On.Screen<AccountViewModel>(phone, a => a.Albums.Count == 1);
            Assert.Contains("Info: The program will not upload 1 photo because it is already in the cloud folder! [OK]", phone.Messages);
            var rows = Db.Album_Content(Db.GetAllAlbums().Single().ID).OrderBy(c => c.Name).ToList();
            // Sorted by name, row 0 is a.jpg, marked Sent and SentError because it was found in
            // the folder; b.jpg stays unsent and is left for upload.
            Assert.True(rows[0].Sent && rows[0].SentError);
            Assert.False(rows[1].Sent);

            // the same album again: back from the browser and from a new folder keep nothing
            phone.Do("AddAlbum");
            On.Screen<SelectAlbumViewModel>(phone, s => s.Albums != null && s.SelectedIndex == 0);
            phone.Do("SelectDestination");
            Browser(phone, "All Files");
            phone.Do("CreateFolder");
            On.Screen<CreateFolderViewModel>(phone);
            phone.Set("FolderName", "Unwanted");
            phone.Back();
            // Backing out of the create-folder screen made no Unwanted folder.
            Assert.Equal(new[] { "Trips" }, Browser(phone, "All Files").Items.Select(i => i.Name));
            phone.Pick("Items", 0);
            Browser(phone, "Trips");
            phone.Back();
            // Leaving the browser with Back clears the destination to an empty string.
            Assert.Equal("", On.Screen<SelectAlbumViewModel>(phone).Destination);
            phone.Do("SelectDestination");
            Browser(phone, "All Files");
            phone.Do("ConfirmFolder");
            On.Screen<SelectAlbumViewModel>(phone);
            phone.Do("SaveAlbum");
            // The same device album is refused a second mapping, and after Back only the first
            // mapping remains.
            Assert.Contains("The selected album is already syncronized!", phone.Messages);
            phone.Back();
            On.Screen<AccountViewModel>(phone);
            Assert.Single(Db.GetAllAlbums());

            // back before the device albums have loaded
            phone.Do("AddAlbum");
            SelectAlbumViewModel early = On.Screen<SelectAlbumViewModel>(phone);
            // Runs on the UI thread while Albums is still null and presses the back key before
            // loading ends; the load still completes, and the app returns to the account screen
            // without an unhandled exception.
            phone.Ui(() => { Assert.Null(early.Albums); early.BackKeyPressCommand.Execute(new System.ComponentModel.CancelEventArgs()); });
            Assert.True(phone.WaitFor(() => early.Albums != null));
            On.Screen<AccountViewModel>(phone);
            Assert.DoesNotContain(phone.Messages, m => m.StartsWith("Unhandled exception"));
        }

        [Fact]
        public void PicasaDestinationIsAnAlbumMadeAtTheRoot()
        {
            using var phone = Phone.Start();
            phone.LinkAccount("Picasa", name: "pics");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            NewMapping(phone);
            phone.Do("SelectDestination");
            Browser(phone, "My picasa albums");
            phone.Do("ConfirmFolder");
            // The Picasa root is refused as a destination; only an album is accepted.
            Assert.Contains("For Picasa the destination must be an album. Select an existing album or create a new one!", phone.Messages);
            phone.Do("CreateFolder");
            // For Picasa the create screen shows the access choice; left untouched, it stores the
            // album as private.
            Assert.Equal(Visibility.Visible, On.Screen<CreateFolderViewModel>(phone).AccessVisibility);
            phone.Set("FolderName", "Summer");
            phone.Do("Confirm");
            Browser(phone, "Summer");
            Assert.Equal("private", phone.Cloud.Store["google"].Nodes.Single(n => n.Name == "Summer").Extra["access"]);
            phone.Do("CreateFolder");
            // No album can be made inside an album, and the browser stays on Summer for
            // ConfirmFolder.
            Assert.Contains("For Picasa you can only create an album at the root level!", phone.Messages);
            phone.Do("ConfirmFolder");
            Assert.Equal("Summer", On.Screen<SelectAlbumViewModel>(phone).Destination);
        }

        [Fact]
        public void AlbumsScreenOpensAMappingToEditRebuildAndDeleteIt()
        {
            using var phone = Phone.Start();
            phone.LinkAccount("Box", name: "my box");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            phone.Map("my box", "Camera Roll", new string[0]);
            phone.Do("Albums");
            On.Screen<AlbumsViewModel>(phone, v => v.Albums.Count() == 1);
            phone.Pick("Albums", 0);
            SelectAlbumViewModel edit = On.Screen<SelectAlbumViewModel>(phone);
            Assert.Equal("edit mapping", edit.Title);
            Assert.False(edit.IsBrowserEnabled);
            phone.Set("DontSync", "true");
            // Back from the edit screen saves the changed DontSync flag to the database.
            phone.Back();
            On.Screen<AlbumsViewModel>(phone);
            Assert.True(Db.GetAllAlbums().Single().DontSync);

            Phone.AddPicture("Camera Roll", "b.jpg", On.Shot);
            int old = Db.GetAllAlbums().Single().ID;
            phone.Pick("Albums", 0);
            On.Screen<SelectAlbumViewModel>(phone);
            phone.Do("RebuildMapping");
            // Rebuilding replaces the mapping with a new row, so the wait is for an ID other than
            // the old one.
            On.Screen<AlbumsViewModel>(phone, v => v.Albums.Count() == 1 && v.Albums.Single().ID != old);
            Album rebuilt = Db.GetAllAlbums().Single();
            Assert.True(rebuilt.DontSync);
            // The rebuilt mapping keeps DontSync and takes in b.jpg, added since the first build,
            // while the old mapping's content is gone.
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, Db.Album_Content(rebuilt.ID).Select(c => c.Name).OrderBy(n => n));
            Assert.Empty(Db.Album_Content(old));

            phone.Pick("Albums", 0);
            On.Screen<SelectAlbumViewModel>(phone);
            phone.Do("DeleteAlbum");
            // Deleting the only mapping shows the add-mapping label and leaves no AlbumContent
            // rows at all.
            Assert.Equal(Visibility.Visible, On.Screen<AlbumsViewModel>(phone, v => !v.Albums.Any()).Label_AddMapping_Visibility);
            Assert.Equal(0, Db.CountTable<AlbumContent>());
        }

        [Fact]
        public void FlickrMappingHasItsFixedDestinationAndIsNotRebuilt()
        {
            using var phone = Phone.Start();
            phone.LinkAccount("Flickr", name: "flickr");
            Phone.AddPicture("Camera Roll", "a.jpg", On.Shot);
            phone.Map("flickr", "Camera Roll", new string[0]);
            Album album = Db.GetAllAlbums().Single();
            // Flickr mappings get the root, "0" shown as My Flickr, as a fixed destination, though
            // Map is passed an empty array.
            Assert.Equal(new[] { "0", "My Flickr" }, new[] { album.FolderID, album.FolderName });
            Assert.False(Db.Album_Content(album.ID).Single().Sent);
            phone.Do("Albums");
            On.Screen<AlbumsViewModel>(phone, v => v.Albums.Count() == 1);
            phone.Pick("Albums", 0);
            On.Screen<SelectAlbumViewModel>(phone);
            phone.Do("RebuildMapping");
            Assert.Contains("For the moment it is not possible to rebuild the content for Flickr mappings!", phone.Messages);
            Assert.Equal(album.ID, Db.GetAllAlbums().Single().ID);
        }
    }
}

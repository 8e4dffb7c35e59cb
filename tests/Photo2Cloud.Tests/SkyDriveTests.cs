/*
 * Tests the Skydrive provider through a started Phone: sign-in, refusal, folder listing and
 * creation, upload, token refresh and service errors. Each test links a Skydrive account through
 * the sign-in flow, then calls the cloud service with phone.Call and checks the CloudAnswer's
 * folder name, items or error. Create returns a new folder's id so that later calls can nest
 * folders inside it or list it. The upload test sends a prepared background transfer, then reads
 * the stored bytes back from phone.Cloud.Store by the listed file's id.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using PhoneHost;
using Xunit;

public class SkyDriveTests
{
    /// <summary>
    /// Root folder id, used both as a parent and as a list target; listing it reports the name
    /// "SkyDrive".
    /// </summary>
    private const string Root = "me/skydrive";

    private static string Create(Phone phone, string parent, Account a, string name)
    {
        // Returns only the answer's Created id, for use as a later parent or list target.
        return phone.Call(s => s.CreateFolder(parent, a, name, "public")).Created;
    }

    [Fact]
    public void SignInGivesAFilledAccount()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        Assert.Equal("Skydrive", a.Type);
        Assert.Equal("Live User", a.Name);
        Assert.False(string.IsNullOrEmpty(a.UserID));
        Assert.False(string.IsNullOrEmpty(a.Token));
        Assert.False(string.IsNullOrEmpty(a.RefreshToken));
        // The expiry must lie about an hour ahead, with slack between 50 and 61 minutes.
        Assert.InRange(a.Expires, DateTime.Now.AddMinutes(50), DateTime.Now.AddMinutes(61));
        Assert.True(a.ID > 0);
    }

    [Fact]
    public void RefusedSignInIsDenied()
    {
        using var phone = Phone.Start();
        // A denied sign-in gives no account and records the refusal message.
        Assert.Null(phone.LinkAccount("Skydrive", deny: true));
        Assert.Contains("Authorization denied by user!", phone.Messages);
    }

    [Fact]
    public void ListsRootAndSubFolderWithBackEntry()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        string trips = Create(phone, Root, a, "Trips");
        Create(phone, trips, a, "Day 1");

        // The root lists only Trips: Day 1 sits inside Trips, and the root has no back entry.
        CloudAnswer root = phone.Call(s => s.ListFolderItems(Root, a));
        Assert.Equal("SkyDrive", root.FolderName);
        Item t = Assert.Single(root.Items);
        Assert.True(t.Is_Folder && !t.Is_BackFolder && t.Id == trips && t.Name == "Trips");

        CloudAnswer sub = phone.Call(s => s.ListFolderItems(trips, a));
        Assert.Equal("Trips", sub.FolderName);
        // A subfolder list starts with a back entry named "..." that is flagged both as a folder
        // and as a back folder. Listing its Id returns the parent, here the root.
        Assert.Equal(new[] { "...", "Day 1" }, sub.Items.Select(i => i.Name));
        Assert.True(sub.Items[0].Is_BackFolder && sub.Items[0].Is_Folder);

        CloudAnswer back = phone.Call(s => s.ListFolderItems(sub.Items[0].Id, a));
        Assert.Equal("SkyDrive", back.FolderName);
        Assert.Single(back.Items);
    }

    [Fact]
    public void CreatesFolderThenListsItAndRefusesTheSameName()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        string id = Create(phone, Root, a, "Photos");
        // New folder ids start with "folder.".
        Assert.StartsWith("folder.", id);

        CloudAnswer listed = phone.Call(s => s.ListFolderItems(id, a));
        Assert.Equal("Photos", listed.FolderName);
        Assert.True(Assert.Single(listed.Items).Is_BackFolder);

        // Names clash without regard to case: "photos" is refused because "Photos" exists, and the
        // error quotes the requested lower-case name.
        Assert.Contains("named 'photos' already exists", phone.Call(s => s.CreateFolder(Root, a, "photos", "public")).Error);
    }

    [Fact]
    public void UploadIsSentAndListed()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        string folder = Create(phone, Root, a, "Camera");
        ICloudProvider provider = phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == "Skydrive");
        // 5000 bytes counting 0..255 over and over through the byte cast, so a shifted or
        // truncated upload would not match.
        byte[] photo = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

        BackgroundTransferRequest sent = phone.Send(provider.PrepareTransfer(a, new Album { ID = 3, FolderID = folder }, "20130102_101010_IMG1.jpg", new MemoryStream(photo)));
        // The sent transfer must end with HTTP 201 (Created).
        Assert.Equal(201, sent.StatusCode);

        Item file = phone.Call(s => s.ListFolderItems(folder, a)).Items.Single(i => !i.Is_Folder);
        Assert.Equal("20130102_101010_IMG1.jpg", file.Name);
        Assert.Equal(photo.Length, file.Bytes);
        // The stored blob is looked up under "skydrive" by the listed file's id and compared byte
        // for byte.
        var node = phone.Cloud.Store["skydrive"].Find(file.Id);
        Assert.Equal(photo, phone.Cloud.Store.ReadBlob(node.Blob));
    }

    [Fact]
    public void ExpiredAccountIsRefreshedSavedAndListed()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        string old = a.Token;
        // Expires is set a minute in the past on the in-memory account only. The saved account
        // must then have a new token and a future expiry, so the list call refreshed and saved it
        // first.
        a.Expires = DateTime.Now.AddMinutes(-1);

        Assert.NotNull(phone.Call(s => s.ListFolderItems(Root, a)).Items);
        Account saved = Photo2Cloud.DL.Photo2Cloud.GetAccount(a.ID);
        Assert.NotEqual(old, saved.Token);
        Assert.True(saved.Expires > DateTime.Now);
    }

    [Fact]
    public void UnknownTokenPassesTheServiceErrorOn()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Skydrive");
        a.Token = "not-a-token";
        // The service's own error text must come back verbatim in Error.
        Assert.Equal("The provided access token isn't valid.", phone.Call(s => s.ListFolderItems(Root, a)).Error);
    }
}

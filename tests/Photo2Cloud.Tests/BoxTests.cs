/*
 * Drives the Box provider end to end through the phone host. Each test starts its own Phone, links
 * a Box account (or builds one by hand), and sends calls to the cloud service through phone.Call.
 * Folders are made under the root id "0" and listed back. An upload is prepared by the provider,
 * carried by phone.Send, and its bytes are checked in the phone's cloud store. The last two tests
 * check that errors from the service reach the caller.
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

public class BoxTests
{
    /// <summary>
    /// Gives the id from the answer's Created field; the listing test shows that parent "0" is the
    /// root, named "All Files".
    /// </summary>
    private static string Create(Phone phone, string parent, Account a, string name)
    {
        return phone.Call(s => s.CreateFolder(parent, a, name, "")).Created;
    }

    /// <summary>
    /// First throws InvalidOperationException when no provider is named exactly "Box".
    /// </summary>
    private static ICloudProvider Box(Phone phone)
    {
        return phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == "Box");
    }

    [Fact]
    public void SignInGivesAFilledAccount()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Box");
        Assert.Equal("Box", a.Type);
        Assert.Equal("photo2cloud@example.com", a.Name);
        Assert.False(string.IsNullOrEmpty(a.Token));
        // UserID is a string that must parse as a positive number; long.Parse throws on anything
        // else.
        Assert.True(long.Parse(a.UserID) > 0);
        Assert.Equal(DateTime.MaxValue, a.Expires);
        Assert.True(a.ID > 0);
    }

    [Fact]
    public void RefusedSignInIsDenied()
    {
        using var phone = Phone.Start();
        // A refused sign-in gives null instead of an account, and the service's refusal text is
        // recorded in phone.Messages.
        Assert.Null(phone.LinkAccount("Box", deny: true));
        Assert.Contains("Authorization denied by user!", phone.Messages);
    }

    [Fact]
    public void ListsRootAndSubFolderWithBackEntry()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Box");
        string trips = Create(phone, "0", a, "Trips");
        Create(phone, trips, a, "Day 1");

        CloudAnswer root = phone.Call(s => s.ListFolderItems("0", a));
        Assert.Equal("All Files", root.FolderName);
        // The root has no back entry, so its one item is the new folder.
        Item t = Assert.Single(root.Items);
        Assert.True(t.Is_Folder && !t.Is_BackFolder && t.Id == trips && t.Name == "Trips");

        CloudAnswer sub = phone.Call(s => s.ListFolderItems(trips, a));
        Assert.Equal("Trips", sub.FolderName);
        Assert.Equal(new[] { "...", "Day 1" }, sub.Items.Select(i => i.Name));
        // A sub-folder's first item is the "..." entry, marked both folder and back folder, whose
        // id leads to the parent, here the root "0".
        Assert.True(sub.Items[0].Is_BackFolder && sub.Items[0].Is_Folder);
        Assert.Equal("0", sub.Items[0].Id);
    }

    [Fact]
    public void CreatesFolderThenListsIt()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Box");
        string id = Create(phone, "0", a, "Photos");

        CloudAnswer listed = phone.Call(s => s.ListFolderItems(id, a));
        Assert.Equal("Photos", listed.FolderName);
        Assert.True(Assert.Single(listed.Items).Is_BackFolder);
    }

    [Fact]
    public void UploadIsSentAndListed()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Box");
        string folder = Create(phone, "0", a, "Camera");
        // The bytes run 0 to 255 and wrap around (256 becomes 0), so the final comparison catches
        // truncated or reordered uploads.
        byte[] photo = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

        BackgroundTransferRequest sent = phone.Send(Box(phone).PrepareTransfer(a, new Album { ID = 3, FolderID = folder }, "20130102_101010_IMG1.jpg", new MemoryStream(photo)));
        // 201 is the HTTP Created status of the upload.
        Assert.Equal(201, sent.StatusCode);

        Item file = phone.Call(s => s.ListFolderItems(folder, a)).Items.Single(i => !i.Is_Folder);
        Assert.Equal("20130102_101010_IMG1.jpg", file.Name);
        // The store's "box" tree finds the node by the listed id, and its Blob holds the bytes
        // that were actually received.
        var node = phone.Cloud.Store["box"].Find(file.Id);
        Assert.Equal(photo, phone.Cloud.Store.ReadBlob(node.Blob));
    }

    [Fact]
    public void UnknownTokenPassesTheServiceErrorOn()
    {
        using var phone = Phone.Start();
        // The account was never linked, so the service rejects the token; the Error text carries
        // its JSON error code unchanged.
        Account a = new Account { Type = "Box", Token = "not-a-token" };
        Assert.Contains("\"code\":\"unauthorized\"", phone.Call(s => s.ListFolderItems("0", a)).Error);
    }

    [Fact]
    public void UnapprovedTicketGivesTheServiceStatus()
    {
        using var phone = Phone.Start();
        ICloudProvider box = Box(phone);
        // A ticket that was never approved makes GetAccountData report the service's status word
        // as its Error.
        box.AuthorizationCode = "never-approved";
        Assert.Equal("not_logged_in", phone.Call(s => box.GetAccountData()).Error);
    }
}

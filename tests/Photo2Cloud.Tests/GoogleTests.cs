/*
 * Runs the Picasa and Drive providers through the same cases with xunit Theory and InlineData. The
 * account's UserID doubles as the root folder id passed to ListFolderItems and CreateFolder. The
 * id returned in Created is reused as the album's FolderID for the upload and the listing.
 */
using System;
using System.IO;
using System.Linq;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using PhoneHost;
using Xunit;

/// <summary>The Picasa and Drive providers against the Google stand-in; both keep albums at the user's root.</summary>
public class GoogleTests
{
    [Theory]
    [InlineData("Picasa")]
    [InlineData("Drive")]
    public void SignInGivesAFilledAccount(string type)
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount(type);
        Assert.Equal(type, a.Type);
        Assert.Equal("photo.user@gmail.example", a.Name);
        Assert.Equal("104000000000000000001", a.UserID);
        Assert.False(string.IsNullOrEmpty(a.RefreshToken));
        // The token lasts about an hour: Expires must fall between 50 and 61 minutes from now.
        Assert.InRange(a.Expires, DateTime.Now.AddMinutes(50), DateTime.Now.AddMinutes(61));
    }

    [Fact]
    public void RefusedSignInIsDenied()
    {
        using var phone = Phone.Start();
        Assert.Null(phone.LinkAccount("Picasa", deny: true));
        Assert.Contains("Authorization denied by user!", phone.Messages);
    }

    [Theory]
    [InlineData("Picasa")]
    [InlineData("Drive")]
    public void CreatesAnAlbumUploadsAndListsIt(string type)
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount(type);
        string album = phone.Call(s => s.CreateFolder(a.UserID, a, "Holidays", "public")).Created;
        Assert.Equal("Holidays", phone.Call(s => s.ListFolderItems(a.UserID, a)).Items.Single().Name);

        ICloudProvider provider = phone.Get<ICloudService>().GetCloudProviders().First(p => p.Name == type);
        byte[] photo = new byte[3000];
        var sent = phone.Send(provider.PrepareTransfer(a, new Album { ID = 1, FolderID = album }, "20130102_101010_IMG 1.jpg", new MemoryStream(photo)));
        // The upload answers 201 here, where Dropbox and Flickr give 200.
        Assert.Equal(201, sent.StatusCode);

        CloudAnswer listed = phone.Call(s => s.ListFolderItems(album, a));
        Assert.Equal("Holidays", listed.FolderName);
        // Here the back entry comes after the photo, unlike the Dropbox and Flickr listings, where
        // it is first.
        Assert.Equal(new[] { "20130102_101010_IMG 1.jpg", "..." }, listed.Items.Select(i => i.Name));
        Assert.True(listed.Items[1].Is_BackFolder);
        // The root listing reports the album's Bytes as 3000, the size of the one photo sent.
        Assert.Equal(3000, phone.Call(s => s.ListFolderItems(a.UserID, a)).Items.Single().Bytes);
    }

    [Theory]
    [InlineData("Picasa")]
    [InlineData("Drive")]
    public void ExpiredAccountIsRefreshedSavedAndListed(string type)
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount(type);
        string old = a.Token;
        // One minute in the past makes the account expired, so the listing must refresh the token
        // first.
        a.Expires = DateTime.Now.AddMinutes(-1);
        Assert.NotNull(phone.Call(s => s.ListFolderItems(a.UserID, a)).Items);
        // The account is read back from the database by ID, which shows that the new token and
        // expiry were saved.
        Account saved = Photo2Cloud.DL.Photo2Cloud.GetAccount(a.ID);
        Assert.NotEqual(old, saved.Token);
        Assert.True(saved.Expires > DateTime.Now);
    }

    [Fact]
    public void ErrorBodyAndUnknownTypeAreReported()
    {
        using var phone = Phone.Start();
        Account a = phone.LinkAccount("Drive");
        a.Token = "stale";
        Assert.Equal("Token invalid - Invalid token: Token not found", phone.Call(s => s.ListFolderItems(a.UserID, a)).Error);
        // An account whose Type matches no provider gets this error in the answer instead of an
        // exception.
        Assert.Equal("Provider not known!", phone.Call(s => s.ListFolderItems("0", new Account { Type = "4shared" })).Error);
    }
}

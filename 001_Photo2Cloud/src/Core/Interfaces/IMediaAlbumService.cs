/*
 * Exposes a list of MediaAlbum entries and returns the Photo list for one album name.
 */
using Photo2Cloud.Core.Models.Structures;
using System.Collections.Generic;

namespace Photo2Cloud.Core.Interfaces
{
    public interface IMediaAlbumService
    {
        List<MediaAlbum> GetDeviceAlbums { get; }
        List<Photo> GetAlbum(string albumName);
    }
}

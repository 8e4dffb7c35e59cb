using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Media;
using Photo2Cloud.Core.Interfaces;

namespace Photo2Cloud.Core.Models
{
    /// <summary>
    /// The phone's picture albums, read from the first media source as TransferService reads them.
    /// </summary>
    public class MediaAlbumService : IMediaAlbumService
    {
        /// <summary>
        /// Every album with its picture count and the thumbnail of its first picture.
        /// </summary>
        public List<MediaAlbum> GetDeviceAlbums
        {
            get
            {
                List<MediaAlbum> albums = new List<MediaAlbum>();
                foreach (PictureAlbum album in Library().RootPictureAlbum.Albums)
                {
                    MemoryStream thumbnail = null;
                    if (album.Pictures.Count > 0)
                    {
                        using (Stream source = album.Pictures[0].GetThumbnail())
                        {
                            thumbnail = new MemoryStream();
                            source.CopyTo(thumbnail);
                            thumbnail.Seek(0, SeekOrigin.Begin);
                        }
                    }
                    albums.Add(new MediaAlbum { Name = album.Name, ImageCount = album.Pictures.Count, ThumbNail = thumbnail });
                }
                return albums;
            }
        }

        /// <summary>
        /// The album's photos sorted by the upload name that SaveAlbum gives them (date, then
        /// name), the order its merge with the cloud folder walks. Sizes are left at -1 (not yet
        /// measured); the upload measures them.
        /// </summary>
        public List<Photo> GetAlbum(string albumName)
        {
            foreach (PictureAlbum album in Library().RootPictureAlbum.Albums)
            {
                if (album.Name.CompareTo(albumName) == 0)
                {
                    return album.Pictures
                        .Select(p => new Photo { Name = p.Name, Width = p.Width, Height = p.Height, Bytes = -1, Date = p.Date, Picture = p })
                        .OrderBy(p => p.Date.ToString("yyyyMMdd_HHmmss_") + p.Name)
                        .ToList();
                }
            }
            return new List<Photo>();
        }

        private static MediaLibrary Library()
        {
            return new MediaLibrary(MediaSource.GetAvailableMediaSources()[0]);
        }
    }
}

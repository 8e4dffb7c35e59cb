// Stand-in for the phone's picture library (Microsoft.Xna.Framework.Media), read from the folder that
// the setting PHOTO2CLOUD_PICTURES names, looked up on each use: each sub-folder is an album and each
// image file in it a picture (Date = the file's last write time, size from the image header). Image
// files in folders below an album belong to it too, so an album can list one name twice, as the phone's can.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaSource
    {
        private MediaSource()
        {
        }

        /// <summary>The phone's own library only.</summary>
        public static ReadOnlyCollection<MediaSource> GetAvailableMediaSources()
        {
            return new List<MediaSource> { new MediaSource() }.AsReadOnly();
        }
    }

    public sealed class MediaLibrary
    {
        public MediaLibrary(MediaSource mediaSource)
        {
        }

        public PictureAlbum RootPictureAlbum
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PHOTO2CLOUD_PICTURES");
                return new PictureAlbum(string.IsNullOrEmpty(folder) ? null : folder);
            }
        }
    }

    public sealed class PictureAlbum
    {
        private static readonly string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        private readonly string folder;
        private PictureAlbumCollection albums;
        private PictureCollection pictures;

        internal PictureAlbum(string folder)
        {
            this.folder = folder != null && Directory.Exists(folder) ? folder : null;
            Name = folder == null ? "" : Path.GetFileName(folder.TrimEnd('/', '\\'));
        }

        public string Name { get; private set; }

        public PictureAlbumCollection Albums
        {
            get
            {
                if (albums == null)
                    albums = new PictureAlbumCollection(Entries(Directory.GetDirectories).Select(d => new PictureAlbum(d)));
                return albums;
            }
        }

        public PictureCollection Pictures
        {
            get
            {
                if (pictures == null)
                    pictures = new PictureCollection(Entries(f => Directory.GetFiles(f, "*", SearchOption.AllDirectories))
                        .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .Select(f => new Picture(f)));
                return pictures;
            }
        }

        private IEnumerable<string> Entries(Func<string, string[]> list)
        {
            return folder == null ? new string[0] : list(folder).OrderBy(p => p, StringComparer.Ordinal);
        }
    }

    public sealed class PictureAlbumCollection : ReadOnlyCollection<PictureAlbum>
    {
        internal PictureAlbumCollection(IEnumerable<PictureAlbum> albums)
            : base(albums.ToList())
        {
        }
    }

    public sealed class PictureCollection : ReadOnlyCollection<Picture>
    {
        internal PictureCollection(IEnumerable<Picture> pictures)
            : base(pictures.ToList())
        {
        }
    }

    public sealed class Picture
    {
        private readonly string file;
        private int[] size;

        internal Picture(string file)
        {
            this.file = file;
            Name = Path.GetFileName(file);
            Date = File.GetLastWriteTime(file);
        }

        public string Name { get; private set; }
        public DateTime Date { get; private set; }

        public int Width
        {
            get { return Size()[0]; }
        }

        public int Height
        {
            get { return Size()[1]; }
        }

        public Stream GetImage()
        {
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>The phone gives a small copy; here it is the image itself.</summary>
        public Stream GetThumbnail()
        {
            return GetImage();
        }

        private int[] Size()
        {
            if (size == null)
            {
                try
                {
                    using (Stream stream = GetImage())
                        size = ReadSize(stream);
                }
                catch (Exception)
                {
                    size = new[] { 0, 0 };
                }
            }
            return size;
        }

        /// <summary>Width and height from a PNG, GIF, BMP or JPEG header; 0 and 0 for anything else.</summary>
        private static int[] ReadSize(Stream s)
        {
            byte[] h = new byte[26];
            int n = s.Read(h, 0, h.Length);
            if (n >= 24 && h[0] == 0x89 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G')
                return new[] { BigEndian(h, 16, 4), BigEndian(h, 20, 4) };
            if (n >= 10 && h[0] == 'G' && h[1] == 'I' && h[2] == 'F')
                return new[] { h[6] | h[7] << 8, h[8] | h[9] << 8 };
            if (n >= 26 && h[0] == 'B' && h[1] == 'M')
                return new[] { BitConverter.ToInt32(h, 18), Math.Abs(BitConverter.ToInt32(h, 22)) };
            if (n >= 2 && h[0] == 0xFF && h[1] == 0xD8)
            {
                // JPEG: walk the segments up to the start of frame (SOF0..SOF15 but DHT, JPG and DAC).
                long position = 2;
                byte[] m = new byte[9];
                while (true)
                {
                    s.Seek(position, SeekOrigin.Begin);
                    if (s.Read(m, 0, 9) < 9 || m[0] != 0xFF)
                        break;
                    int marker = m[1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return new[] { BigEndian(m, 7, 2), BigEndian(m, 5, 2) };
                    position += 2 + BigEndian(m, 2, 2);
                }
            }
            return new[] { 0, 0 };
        }

        private static int BigEndian(byte[] b, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | b[offset + i];
            return value;
        }
    }
}

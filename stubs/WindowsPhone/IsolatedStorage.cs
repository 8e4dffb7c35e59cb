// Stand-in for the phone's System.IO.IsolatedStorage store (IsolatedStorageFile and
// IsolatedStorageFileStream): the application's own folder, here
// <LocalApplicationData>/Photo2Cloud/IsolatedStore, worked out on every call so that a test may move it
// (XDG_DATA_HOME). Store paths such as "/shared/transfers/3/tag" are relative to that folder.
using System;
using System.IO;
using System.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private readonly string root;

        private IsolatedStorageFile(string root)
        {
            this.root = root;
        }

        /// <summary>Stand-in only: the folder that holds the store (created when missing).</summary>
        public static string RootPath
        {
            get
            {
                string root = Root();
                Directory.CreateDirectory(root);
                return root;
            }
        }

        internal static string Root()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Photo2Cloud", "IsolatedStore");
        }

        /// <summary>The file system path of a store path under the given store folder.</summary>
        internal static string Map(string root, string path)
        {
            string relative = path.Replace('\\', '/').TrimStart('/');
            return relative.Length == 0 ? root : Path.Combine(root, relative);
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(RootPath);
        }

        public bool FileExists(string path)
        {
            return File.Exists(Map(root, path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(Map(root, path));
        }

        public void CreateDirectory(string dir)
        {
            Directory.CreateDirectory(Map(root, dir));
        }

        public IsolatedStorageFileStream CreateFile(string path)
        {
            return new IsolatedStorageFileStream(Map(root, path), FileMode.Create, FileAccess.ReadWrite);
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode)
        {
            return new IsolatedStorageFileStream(Map(root, path), mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite);
        }

        public void DeleteFile(string file)
        {
            File.Delete(Map(root, file));
        }

        /// <summary>The folder must be empty, as on the phone.</summary>
        public void DeleteDirectory(string dir)
        {
            Directory.Delete(Map(root, dir), false);
        }

        /// <summary>A pattern such as "/Thumbnails/3/*" gives the bare names of the files that match.</summary>
        public string[] GetFileNames(string searchPattern)
        {
            string full = Map(root, searchPattern);
            string folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder, Path.GetFileName(full)).Select(Path.GetFileName).ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        internal IsolatedStorageFileStream(string fullPath, FileMode mode, FileAccess access)
            : base(fullPath, mode, access, FileShare.ReadWrite | FileShare.Delete)
        {
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Photo2Cloud.BL;
using Photo2Cloud.BL.Contracts;
using Photo2Cloud.DL.SQLite;

namespace Photo2Cloud.DL
{
    /// <summary>
    /// The app's database, "Photo2Cloud.db" in the isolated store. Each call opens the database at the
    /// store's current path (the tables are created the first time a path is used) and holds one lock,
    /// because the view models, the transfer events and the pool threads all call in.
    /// </summary>
    public static class Photo2Cloud
    {
        #region Members

        private const string DatabaseName = "Photo2Cloud.db";
        private const int LogPageSize = 20;
        private const int MaxQueueSize = 5;

        private static readonly object locker = new object();
        private static readonly HashSet<string> createdDatabases = new HashSet<string>();

        #endregion

        #region Database

        private static SQLiteConnection Open()
        {
            SQLiteConnection db = new SQLiteConnection(DatabaseName);
            if (!createdDatabases.Contains(db.DatabasePath))
            {
                db.CreateTable<Account>();
                db.CreateTable<Album>();
                db.CreateTable<AlbumContent>();
                db.CreateTable<LogTrial>();
                createdDatabases.Add(db.DatabasePath);
            }
            return db;
        }

        private static void Save(SQLiteConnection db, IBusinessEntity item)
        {
            // ID 0 is a row that was never stored: the insert gives it its key.
            if (item.ID == 0)
                db.Insert(item);
            else
                db.Update(item);
        }

        #endregion

        #region Items

        public static void SaveItem<T>(T item) where T : IBusinessEntity
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    Save(db, item);
            }
        }

        /// <summary>
        /// Saves all the items in one transaction.
        /// </summary>
        public static void SaveItems<T>(IEnumerable<T> items) where T : IBusinessEntity
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                {
                    db.BeginTransaction();
                    foreach (T item in items)
                        Save(db, item);
                    db.Commit();
                }
            }
        }

        public static void DeleteItem<T>(int id) where T : IBusinessEntity
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    db.Delete<T>(id);
            }
        }

        public static int CountTable<T>() where T : IBusinessEntity
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    return db.ExecuteScalar<int>("SELECT COUNT(*) FROM \"" + typeof(T).Name + "\"");
            }
        }

        private static List<T> Query<T>(string query, params object[] args) where T : new()
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    return db.Query<T>(query, args);
            }
        }

        /// <summary>
        /// The row with that ID, or null.
        /// </summary>
        private static T Find<T>(int id) where T : IBusinessEntity, new()
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    return db.Find<T>(id);
            }
        }

        #endregion

        #region Accounts and albums

        public static List<Account> LoadAccounts()
        {
            return Query<Account>("SELECT * FROM Account ORDER BY ID");
        }

        public static Account GetAccount(int id)
        {
            return Find<Account>(id);
        }

        /// <summary>
        /// The account that owns an album, by the album's AccountID.
        /// </summary>
        public static Account Album_GetAccount(int accountID)
        {
            return GetAccount(accountID);
        }

        public static List<Album> GetAllAlbums()
        {
            return Query<Album>("SELECT * FROM Album ORDER BY ID");
        }

        public static Album GetAlbum(int id)
        {
            return Find<Album>(id);
        }

        /// <summary>
        /// The albums (mappings) of one account.
        /// </summary>
        public static List<Album> GetAlbums(int accountID)
        {
            return Query<Album>("SELECT * FROM Album WHERE AccountID = ?1 ORDER BY ID", accountID);
        }

        /// <summary>
        /// The albums that map one device album, by its name.
        /// </summary>
        public static List<Album> GetAlbums(string albumName)
        {
            return Query<Album>("SELECT * FROM Album WHERE AlbumName = ?1 ORDER BY ID", albumName);
        }

        #endregion

        #region Album content

        public static List<AlbumContent> Album_Content(int albumID)
        {
            return Query<AlbumContent>("SELECT * FROM AlbumContent WHERE AlbumID = ?1 ORDER BY ID", albumID);
        }

        public static AlbumContent Album_Content_ById(int id)
        {
            return Find<AlbumContent>(id);
        }

        public static void DeleteContent(int albumID)
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    db.Execute("DELETE FROM AlbumContent WHERE AlbumID = ?1", albumID);
            }
        }

        /// <summary>
        /// The next photos to upload, at most MaxQueueSize: rows not sent and not in the queue, of
        /// albums that sync, that need no Wi-Fi or external power that the device lacks, and only of
        /// the album manualID when it is above zero. Nothing while the service is not running.
        /// </summary>
        public static List<JoinAlbumContent> GetNextPhotos(bool wifiConnected, bool powerConnected, int manualID, bool isRunning)
        {
            if (!isRunning)
                return new List<JoinAlbumContent>();

            lock (locker)
            {
                using (SQLiteConnection db = Open())
                {
                    List<AlbumContent> contents = db.Query<AlbumContent>(
                        "SELECT c.* FROM AlbumContent c JOIN Album a ON a.ID = c.AlbumID " +
                        "WHERE c.Sent = 0 AND c.InQueue = 0 AND a.DontSync = 0 " +
                        "AND (a.WifiOnly = 0 OR ?1) AND (a.ExternalPowerOnly = 0 OR ?2) AND (?3 <= 0 OR a.ID = ?3) " +
                        "ORDER BY c.ID LIMIT ?4", wifiConnected, powerConnected, manualID, MaxQueueSize);
                    Dictionary<int, Album> albums = db.Query<Album>("SELECT * FROM Album").ToDictionary(a => a.ID);

                    return contents.Select(c => new JoinAlbumContent { album = albums[c.AlbumID], content = c }).ToList();
                }
            }
        }

        #endregion

        #region Totals

        /// <summary>
        /// Totals over the content rows that the filter selects. The bytes to send stay -1 while an
        /// unsent row's size is not known yet.
        /// </summary>
        private static DBContent GetDBContent(string filter, params object[] args)
        {
            return Query<DBContent>(
                "SELECT COALESCE(SUM(CASE WHEN Sent = 1 AND SentError = 0 THEN Bytes END), 0) AS BytesSent, " +
                "COUNT(CASE WHEN Sent = 1 AND SentError = 0 THEN 1 END) AS PhotosSent, " +
                "COUNT(CASE WHEN SentError = 1 THEN 1 END) AS PhotosErrors, " +
                "COUNT(CASE WHEN Sent = 0 THEN 1 END) AS PhotosToSend, " +
                "CASE WHEN COUNT(CASE WHEN Sent = 0 AND Bytes = -1 THEN 1 END) > 0 THEN -1 " +
                "ELSE COALESCE(SUM(CASE WHEN Sent = 0 THEN Bytes END), 0) END AS BytesToSend, " +
                "COUNT(CASE WHEN InQueue = 1 THEN 1 END) AS PhotosInQueue, " +
                "MAX(SentDateTime) AS LastPhoto " +
                "FROM AlbumContent " + filter, args).First();
        }

        public static DBContent Global_GetDBContent()
        {
            return GetDBContent("");
        }

        public static DBContent Account_GetDBContent(int accountID)
        {
            return GetDBContent("WHERE AlbumID IN (SELECT ID FROM Album WHERE AccountID = ?1)", accountID);
        }

        public static DBContent Album_GetDBContent(int albumID)
        {
            return GetDBContent("WHERE AlbumID = ?1", albumID);
        }

        #endregion

        #region Log

        // The log is the rows marked New when their upload ended; albumID -1 means every album.
        private const string LogFilter = "WHERE New = 1 AND (?1 = -1 OR AlbumID = ?1) ";
        private const string LogErrorFilter = LogFilter + "AND SentError = 1 ";

        private static List<AlbumContent> LogPage(string filter, int albumID, int page)
        {
            return Query<AlbumContent>("SELECT * FROM AlbumContent " + filter + "ORDER BY SentDateTime DESC, ID DESC LIMIT ?2 OFFSET ?3",
                                       albumID, LogPageSize, (page - 1) * LogPageSize);
        }

        private static int LogPages(string filter, int albumID)
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                {
                    int count = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AlbumContent " + filter, albumID);
                    return (count + LogPageSize - 1) / LogPageSize;
                }
            }
        }

        /// <summary>
        /// One page (from 1) of the log, newest first.
        /// </summary>
        public static List<AlbumContent> GetLog(int albumID, int page)
        {
            return LogPage(LogFilter, albumID, page);
        }

        public static List<AlbumContent> GetLogError(int albumID, int page)
        {
            return LogPage(LogErrorFilter, albumID, page);
        }

        public static int GetLogPages(int albumID)
        {
            return LogPages(LogFilter, albumID);
        }

        public static int GetLogErrorPages(int albumID)
        {
            return LogPages(LogErrorFilter, albumID);
        }

        /// <summary>
        /// Takes the rows out of the log. They stay in the album as sent, so they are not sent again.
        /// </summary>
        public static void CleanLog()
        {
            CleanLog(-1);
        }

        public static void CleanLog(int albumID)
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    db.Execute("UPDATE AlbumContent SET New = 0 " + LogFilter, albumID);
            }
        }

        #endregion

        #region Trial

        private static string Today
        {
            get { return DateTime.Now.ToString("yyyyMMdd"); }
        }

        /// <summary>
        /// Counts one more trial upload today and returns today's count.
        /// </summary>
        public static int IncreaseSent()
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                {
                    LogTrial log = db.Query<LogTrial>("SELECT * FROM LogTrial WHERE Date = ?1", Today).FirstOrDefault()
                                   ?? new LogTrial { Date = Today };
                    log.Sent++;
                    Save(db, log);
                    return log.Sent;
                }
            }
        }

        public static int GetTodaySentPhotos()
        {
            lock (locker)
            {
                using (SQLiteConnection db = Open())
                    return db.ExecuteScalar<int>("SELECT COALESCE(SUM(Sent), 0) FROM LogTrial WHERE Date = ?1", Today);
            }
        }

        #endregion
    }
}

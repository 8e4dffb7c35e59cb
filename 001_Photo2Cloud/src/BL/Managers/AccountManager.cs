/*
 * Static pass-through to DataManager for account and album records, with the list-returning reads
 * materialized by ToList so callers get a List they can index and count.
 */
using System.Collections.Generic;
using System.Linq;
using Photo2Cloud.DAL;

namespace Photo2Cloud.BL.Managers
{
    public static class AccountManager
    {
        #region Methods

        /// <summary>
        /// DeleteAccounts runs before SaveAccounts, so the stored account data is replaced rather
        /// than merged.
        /// </summary>
        internal static void UpdateAccountData(IList<Account> accounts)
        {
            DataManager.DeleteAccounts();
            DataManager.SaveAccounts(accounts);
        }

        public static IList<Account> GetAccounts()
        {
            var accounts = DataManager.GetAccounts();
            return accounts.ToList();
        }

        public static IList<Account> GetAccountsByType(string type)
        {
            var accounts = DataManager.GetAccountsByType(type);
            return accounts.ToList();
        }

        public static Account GetAccount(int id)
        {
            return DataManager.GetAccount(id);
        }

        public static List<Album> GetAccountAlbums(int idAccount)
        {
            var albums = DataManager.GetAlbumById(idAccount);
            return albums.ToList();
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Photo2Cloud.BL;

namespace Photo2Cloud.DAL
{
    /// <summary>
    /// The account data of AccountManager, read and written through the database class.
    /// </summary>
    public static class DataManager
    {
        #region Methods

        public static IEnumerable<Account> GetAccounts()
        {
            return DL.Photo2Cloud.LoadAccounts();
        }

        /// <summary>
        /// The Type column has no case (NOCASE), so neither has the match.
        /// </summary>
        public static IEnumerable<Account> GetAccountsByType(string type)
        {
            return DL.Photo2Cloud.LoadAccounts().Where(a => string.Equals(a.Type, type, StringComparison.OrdinalIgnoreCase));
        }

        public static Account GetAccount(int id)
        {
            return DL.Photo2Cloud.GetAccount(id);
        }

        /// <summary>
        /// The albums of the account with that ID.
        /// </summary>
        public static IEnumerable<Album> GetAlbumById(int idAccount)
        {
            return DL.Photo2Cloud.GetAlbums(idAccount);
        }

        public static void SaveAccounts(IEnumerable<Account> accounts)
        {
            DL.Photo2Cloud.SaveItems(accounts);
        }

        public static void DeleteAccounts()
        {
            foreach (Account account in DL.Photo2Cloud.LoadAccounts())
                DL.Photo2Cloud.DeleteItem<Account>(account.ID);
        }

        #endregion
    }
}

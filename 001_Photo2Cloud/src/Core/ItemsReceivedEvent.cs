/*
 * Callback signature that hands listed items to subscribers together with the folder ID, folder
 * name and Account.
 */
using System.Collections.Generic;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Models.Structures;

namespace Photo2Cloud.Core
{
    public delegate void ItemsReceivedHandler(object sender, List<Item> items, string folderID, Account account,string folderName);
}

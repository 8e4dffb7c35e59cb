/*
 * Callback signature delivering an Account, used by the AccountReady events.
 */
using Photo2Cloud.BL;

namespace Photo2Cloud.Core
{
    public delegate void AccountReadyHandler(object sender, Account account);
}

/*
 * Legacy DLC dispatcher: it uses UserDlcListener's id list and routes GetDlcIsReady messages to
 * one abstract handler, reporting false for every other id.
 */
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class LegacyUserDlcListener : Server.IMessageListener
    {
        /// <summary>
        /// Set through SetDataProvider, which returns this for chaining; subclasses read the
        /// account from it on each message.
        /// </summary>
        protected IAccountProvider AccountProvider { get; set; }

        public IEnumerable<int> GetMessageIDs()
        {
            return UserDlcListener.MessageIds;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;
            if (messageId == (int) UserDlcListener.MessageId.GetDlcIsReady)
            {
                OnReceiveGetDlcIsReadyMessage(transfer);
            }
            else
            {
                // The transfer is left unread in this case.
                ret = false;
            }
            return ret;
        }

        public LegacyUserDlcListener SetDataProvider(IAccountProvider accountProvider)
        {
            AccountProvider = accountProvider;
            return this;
        }

        protected abstract void OnReceiveGetDlcIsReadyMessage(Server.ITransfer transfer);
    }
}

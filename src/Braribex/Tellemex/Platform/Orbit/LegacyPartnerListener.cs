/*
 * Legacy partner dispatcher: it claims the same message ids as PartnerListener and routes the
 * user-token readiness and user-token messages to two abstract handlers.
 */
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class LegacyPartnerListener : Server.IMessageListener
    {
        /// <summary>
        /// Filled by SetDataProvider; until then it is null, and the default subclass passes a null
        /// account on.
        /// </summary>
        protected IAccountProvider AccountProvider { get; set; }

        public IEnumerable<int> GetMessageIDs()
        {
            return PartnerListener.MessageIds;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;
            switch (messageId)
            {
                case (int)PartnerListener.MessageId.GetUserTokenIsReadyMessage:
                    OnReceiveGetUserTokenIsReadyMessage(transfer);
                    break;
                case (int)PartnerListener.MessageId.GetUserTokenMessage:
                    OnReceiveGetUserTokenMessage(transfer);
                    break;
                default:
                    // Any other id returns false and leaves the transfer unread.
                    ret = false;
                    break;
            }
            return ret;
        }

        public LegacyPartnerListener SetDataProvider(IAccountProvider accountProvider)
        {
            // Returns this for chaining.
            AccountProvider = accountProvider;
            return this;
        }

        protected abstract void OnReceiveGetUserTokenIsReadyMessage(Server.ITransfer transfer);

        protected abstract void OnReceiveGetUserTokenMessage(Server.ITransfer transfer);
    }
}

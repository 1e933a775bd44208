/*
 * Dispatches content-key messages for the legacy path. It listens on the same ids as
 * ContentKeyListener and sends each message to one of three handlers that subclasses implement.
 */
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class LegacyContentKeyListener : Server.IMessageListener
    {
        /// <summary>
        /// Set through SetDataProvider; handlers read the account from it when a message arrives.
        /// </summary>
        protected IAccountProvider AccountProvider { get; set; }

        public IEnumerable<int> GetMessageIDs()
        {
            return ContentKeyListener.MessageIds;
        }

        public LegacyContentKeyListener SetDataProvider(IAccountProvider accountProvider)
        {
            // Returns this so the call can be chained after creation.
            AccountProvider = accountProvider;
            return this;
        }

        public bool OnMessageReceive(int messageId, Server.ITransfer transfer)
        {
            var ret = true;
            switch (messageId)
            {
                // License and License2 share one handler, as do WrapKey and WrapKeyForce below, so
                // the handler can't tell which of the two ids arrived.
                case (int)ContentKeyListener.MessageId.License:
                case (int)ContentKeyListener.MessageId.License2:
                    OnReceiveLicenseMessage(transfer);
                    break;
                case (int)ContentKeyListener.MessageId.PublicKey:
                    OnReceivePublicKeyMessage(transfer);
                    break;
                case (int)ContentKeyListener.MessageId.WrapKey:
                case (int)ContentKeyListener.MessageId.WrapKeyForce:
                    OnReceiveWrapKeyMessage(transfer);
                    break;
                default:
                    // Unrecognised ids return false without touching the transfer.
                    ret = false;
                    break;
            }
            return ret;
        }

        protected abstract void OnReceiveLicenseMessage(Server.ITransfer transfer);

        protected abstract void OnReceivePublicKeyMessage(Server.ITransfer transfer);

        protected abstract void OnReceiveWrapKeyMessage(Server.ITransfer transfer);
    }
}
